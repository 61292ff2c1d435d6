/*
 * Get-receipt response that puts the receipt text after the transaction ID and merchant index. For
 * example, TxID 12, index 1 and text "T" give "GR,12,1,T".
 */
using System;

namespace Ixdara.Common.VXLink
{
	public class VXLinkGetReceiptResponse : VXLinkStandardMessage
	{
		public VXLinkGetReceiptResponse(int txID, int merchantIndex, string receiptText)
		{
			TxID = txID;
			MerchantIndex = merchantIndex;
			ReceiptText = receiptText;
		}

		public VXLinkGetReceiptResponse(string[] parts)
		{
			try
			{
				TxID = int.Parse(parts[1]);
				MerchantIndex = int.Parse(parts[2]);
				// The text is taken from element 3 alone and later elements are ignored. Any parse
				// failure becomes InvalidVXLinkMessageException.
				ReceiptText = parts[3];
			}
			catch
			{
				throw new InvalidVXLinkMessageException("unable to parse message");
			}
		}
		
		public override string GetPayload()
		{
			return String.Format("GR,{0},{1},{2}",
				TxID, MerchantIndex, ReceiptText);
		}

		public string ReceiptText { get; private set; }
	}
}
