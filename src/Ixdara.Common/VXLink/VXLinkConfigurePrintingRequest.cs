/*
 * Configure-printing request carrying one on/off flag, written as "CP?,ON" or "CP?,OFF" and
 * rebuilt from an already split message whose element 0 is skipped.
 */
namespace Ixdara.Common.VXLink
{
	public class VXLinkConfigurePrintingRequest : VXLinkPrintingMessage
	{
		public VXLinkConfigurePrintingRequest(bool enablePrinting)
		{
			EnablePrinting = enablePrinting;
		}
		
		public VXLinkConfigurePrintingRequest(string[] parts)
		{
			try
			{
				// Only the exact, case-sensitive "ON" enables printing, so "OFF", "on" or any
				// other text disables it. A missing second element is rethrown as
				// InvalidVXLinkMessageException.
				if (parts[1] == "ON")
				{
					EnablePrinting = true;
				}
				else
				{
					EnablePrinting = false;
				}
			}
			catch
			{
				throw new InvalidVXLinkMessageException("unable to parse message");
			}
		}
		
		public override string GetPayload()
		{
			if (EnablePrinting)
			{
				return "CP?,ON";
			}
			else
			{
				return "CP?,OFF";
			}
		}

		public bool EnablePrinting { get; private set; }
	}
}
