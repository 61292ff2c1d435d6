#region Using directives

using System.Net;
using System.Net.Sockets;

#endregion

namespace GardaZo.POD.Net
{
	/// <summary>
	/// Provides access to IP networking services.
	/// </summary>
	public static class NetworkServices
	{
		/// <summary>
		/// Resolves an IP name to an IP address of the specified type
		/// </summary>
		/// <param name="ipAddrOrDnsName">IP name or IP address (in text format)</param>
		/// <param name="family"><see cref="AddressFamily">Address Family</see> of the required IP address</param>
		/// <returns><see cref="IPAddress"/> of the required type, or <see langword="null"/> if unable to resolve the name</returns>
		public static IPAddress ResolveToAddress(string ipAddrOrDnsName, System.Net.Sockets.AddressFamily family)
		{
			// Do we already have an IP address?
			IPAddress addr = null;
			try
			{
				addr = IPAddress.Parse(ipAddrOrDnsName);
			}
			catch
			{
			}
			
			// A parsed literal is returned without checking its family; only DNS results are
			// filtered.
			if (null == addr)
			{
				// A failed lookup throws here instead of returning null.
				IPHostEntry hostEntry = Dns.GetHostEntry(ipAddrOrDnsName);
				
				// Takes the first address of the requested family; null when none match.
				for(int i = 0; i < hostEntry.AddressList.Length && null == addr; i++)
				{
					if (hostEntry.AddressList[i].AddressFamily == family)
					{
						addr = hostEntry.AddressList[i];
					}
				}
			}
			
			return addr;
		}
	}
}
