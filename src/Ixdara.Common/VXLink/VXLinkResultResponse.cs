/*
 * Holds a VXLink result response with a transaction ID, merchant index and result, built from
 * values or from parsed message parts, and written as an RS payload.
 */
using System;

namespace Ixdara.Common.VXLink
{
	public class VXLinkResultResponse : VXLinkStandardMessage
	{
		public VXLinkResultResponse(int txID, int merchantIndex, VXLinkResult result)
		{
			TxID = txID;
			MerchantIndex = merchantIndex;
			Result = result;
		}

		public VXLinkResultResponse(string[] parts)
		{
			try
			{
				TxID = int.Parse(parts[1]);
				MerchantIndex = int.Parse(parts[2]);
				Result = (VXLinkResult)Enum.Parse(typeof(VXLinkResult), parts[3]);
			}
			catch
			{
				// Any parse failure is reported as this exception, including fewer than four parts
				// or an unknown result name.
				throw new InvalidVXLinkMessageException("unable to parse message");
			}
		}
		
		public override string GetPayload()
		{
			return String.Format("RS,{0},{1},{2}",
				TxID, MerchantIndex, Result);
		}

		public VXLinkResult Result { get; private set; }
	}
}
