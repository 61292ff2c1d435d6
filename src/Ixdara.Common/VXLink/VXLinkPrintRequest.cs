/*
 * Print request carrying the text to print, written as "PT?,text".
 */
using System;

namespace Ixdara.Common.VXLink
{
	public class VXLinkPrintRequest : VXLinkPrintingMessage
	{
		public VXLinkPrintRequest(string printText)
		{
			PrintText = printText;
		}
		
		public VXLinkPrintRequest(string[] parts)
		{
			// There is no try/catch here, so a short array throws IndexOutOfRangeException
			// directly. Elements after index 1 are ignored.
			PrintText = parts[1];
		}
		
		public override string GetPayload()
		{
			return String.Format("PT?,{0}",
				PrintText);
		}

		public string PrintText { get; private set; }
	}
}
