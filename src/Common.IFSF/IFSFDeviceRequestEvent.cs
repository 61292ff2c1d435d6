using System.Xml;

namespace Ixdara.Common.IFSF
{
	public class IFSFDeviceEventResponse : IFSFDeviceResponse
	{
		public IFSFDeviceEventResponse(string xmlText) : base(xmlText)
		{
			;//nothing to do
		}
		public IFSFDeviceEventResponse(XmlDocument document) : base(document)
		{
			;//nothing to do
		}
		public IFSFDeviceEventResponse(IFSFDeviceEventRequest request, string overallResult) : base(request, overallResult)
		{
			;//nothing to do
		}
	}
}
