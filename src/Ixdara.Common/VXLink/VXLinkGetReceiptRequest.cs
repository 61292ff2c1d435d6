/*
 * Get-receipt request carrying a transaction ID and a merchant index, written as
 * "GR?,txID,merchantIndex" and parsed back from the same element order.
 */
using System;

namespace Ixdara.Common.VXLink
{
	public class VXLinkGetReceiptRequest : VXLinkStandardMessage
	{
		public VXLinkGetReceiptRequest(int txID, int merchantIndex)
		{
			TxID = txID;
			MerchantIndex = merchantIndex;
		}

		public VXLinkGetReceiptRequest(string[] parts)
		{
			try
			{
				// Element 0 is skipped. A missing element or a non-integer or out-of-range number
				// becomes InvalidVXLinkMessageException, and extra elements are ignored.
				TxID = int.Parse(parts[1]);
				MerchantIndex = int.Parse(parts[2]);
			}
			catch
			{
				throw new InvalidVXLinkMessageException("unable to parse message");
			}
		}
		
		public override string GetPayload()
		{
			return String.Format("GR?,{0},{1}",
				TxID, MerchantIndex);
		}
	}
}
