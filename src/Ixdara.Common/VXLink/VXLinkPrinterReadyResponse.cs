/*
 * Printer-ready response holding the printer state as a VXLinkPrintResult, written as "RP,"
 * followed by its two-letter code.
 */
using System;

namespace Ixdara.Common.VXLink
{
	public class VXLinkPrinterReadyResponse : VXLinkPrintingMessage
	{
		public VXLinkPrinterReadyResponse(VXLinkPrintResult printerState)
		{
			PrinterState = printerState;
		}
		
		public VXLinkPrinterReadyResponse(string[] parts)
		{
			// Decoding works as in the print response: unknown codes throw
			// InvalidVXLinkMessageException, and a missing element throws
			// IndexOutOfRangeException.
			PrinterState = ConvertString(parts[1]);
		}

		public override string GetPayload()
		{
			return String.Format("RP,{0}",
				VXLinkPrintingMessage.ConvertResult(PrinterState));
		}

		public VXLinkPrintResult PrinterState { get; private set; }
	}
}
