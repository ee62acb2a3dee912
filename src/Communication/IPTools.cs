using System.Net;
using System.Net.Sockets;

namespace caltatra.DevTools.Communication
{
	/// <summary>
	/// Addresses of this host and of remote hosts.
	/// </summary>
	public static class IPTools
	{
		/// <summary>
		/// The first IPv4 address of this host, or the loopback address when it has none.
		/// </summary>
		public static IPAddress GetLocalAddress()
		{
			try
			{
				foreach (IPAddress address in Dns.GetHostAddresses(Dns.GetHostName()))
				{
					if (address.AddressFamily == AddressFamily.InterNetwork)
					{
						return address;
					}
				}
			}
			catch
			{
			}
			return IPAddress.Loopback;
		}

		/// <summary>
		/// True when the text is an IP address.
		/// </summary>
		public static bool IsIPAddress(string _address)
		{
			IPAddress address;
			return IPAddress.TryParse(_address, out address);
		}

		/// <summary>
		/// The IPv4 address of a host name, or null when it cannot be resolved.
		/// </summary>
		public static IPAddress GetRemoteIPAddress(string _host)
		{
			try
			{
				foreach (IPAddress address in Dns.GetHostAddresses(_host))
				{
					if (address.AddressFamily == AddressFamily.InterNetwork)
					{
						return address;
					}
				}
			}
			catch
			{
			}
			return null;
		}
	}
}
