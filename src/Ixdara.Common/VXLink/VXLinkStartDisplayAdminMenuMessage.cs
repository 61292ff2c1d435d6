/*
 * Start command tagged "DA" carrying a transaction ID and a merchant index. For example, TxID 7
 * and index 0 give "DA,7,0".
 */
using System;

namespace Ixdara.Common.VXLink
{
	public class VXLinkStartDisplayAdminMenuMessage : VXLinkStartCommandMessage
	{
		public VXLinkStartDisplayAdminMenuMessage(int txID, int merchantIndex)
		{
			TxID = txID;
			MerchantIndex = merchantIndex;
		}

		public VXLinkStartDisplayAdminMenuMessage(string[] parts)
		{
			try
			{
				// Element 0 is skipped. Missing or non-numeric fields become
				// InvalidVXLinkMessageException.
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
			return String.Format("DA,{0},{1}",
				TxID, MerchantIndex);
		}

		/// <summary>
		/// Reports this command as non-financial.
		/// </summary>
		public override bool IsFinancial
		{
			get { return false; }
		}
	}
}
