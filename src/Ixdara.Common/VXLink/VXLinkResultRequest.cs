/*
 * Result-status request carrying a transaction ID and a merchant index, written as
 * "RS?,txID,merchantIndex".
 */
using System;

namespace Ixdara.Common.VXLink
{
	public class VXLinkResultRequest : VXLinkStandardMessage
	{
		public VXLinkResultRequest(int txID, int merchantIndex)
		{
			TxID = txID;
			MerchantIndex = merchantIndex;
		}
		
		public VXLinkResultRequest(string[] parts)
		{
			try
			{
				// Element 0 is skipped. Missing, non-numeric or overflowing fields become
				// InvalidVXLinkMessageException, and extra elements are ignored.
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
			return String.Format("RS?,{0},{1}",
				TxID, MerchantIndex);
		}
	}
}
