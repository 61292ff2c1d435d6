/*
 * Configure-printing response reporting whether printing is enabled. It is written as "CP,ON" or
 * "CP,OFF", the request's tag without the question mark, and rebuilt from a split message.
 */
namespace Ixdara.Common.VXLink
{
	public class VXLinkConfigurePrintingResponse : VXLinkPrintingMessage
	{
		public VXLinkConfigurePrintingResponse(bool printingEnabled)
		{
			PrintingEnabled = printingEnabled;
		}
		
		public VXLinkConfigurePrintingResponse(string[] parts)
		{
			try
			{
				// Any value other than the exact "ON" gives false. A short or null array is caught
				// and rethrown as InvalidVXLinkMessageException.
				if (parts[1] == "ON")
				{
					PrintingEnabled = true;
				}
				else
				{
					PrintingEnabled = false;
				}
			}
			catch
			{
				throw new InvalidVXLinkMessageException("unable to parse message");
			}
		}
		
		public override string GetPayload()
		{
			if (PrintingEnabled)
			{
				return "CP,ON";
			}
			else
			{
				return "CP,OFF";
			}
		}

		public bool PrintingEnabled { get; private set; }
	}
}
