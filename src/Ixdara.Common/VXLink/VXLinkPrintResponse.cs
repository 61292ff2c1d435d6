/*
 * Print response reporting one printer result, encoded through the shared code maps as "PT,NR",
 * "PT,OK" or "PT,PE".
 */
using System;

namespace Ixdara.Common.VXLink
{
	public class VXLinkPrintResponse : VXLinkPrintingMessage
	{
		public VXLinkPrintResponse(VXLinkPrintResult printResult)
		{
			PrintResult = printResult;
		}
		
		public VXLinkPrintResponse(string[] parts)
		{
			// ConvertString rejects any code other than NR, OK or PE with
			// InvalidVXLinkMessageException, and a missing element throws
			// IndexOutOfRangeException.
			PrintResult = ConvertString(parts[1]);
		}
		
		public override string GetPayload()
		{
			return String.Format("PT,{0}",
				VXLinkPrintingMessage.ConvertResult(PrintResult));
		}

		public VXLinkPrintResult PrintResult { get; private set; }
	}
}
