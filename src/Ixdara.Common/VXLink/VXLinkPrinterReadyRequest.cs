/*
 * Printer-ready query with no fields; its payload is always "RP?".
 */
namespace Ixdara.Common.VXLink
{
	public class VXLinkPrinterReadyRequest : VXLinkPrintingMessage
	{
		public VXLinkPrinterReadyRequest()
		{
		}
		
		/// <summary>
		/// The parsed elements are ignored.
		/// </summary>
		public VXLinkPrinterReadyRequest(string[] parts)
		{
		}

		public override string GetPayload()
		{
			return "RP?";
		}
	}
}
