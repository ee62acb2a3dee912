namespace caltatra.DevTools.Logging
{
	/// <summary>
	/// A host the UDP logger sends its messages to.
	/// </summary>
	public class RemoteHostToSend
	{
		/// <summary>
		/// Address or name of the host.
		/// </summary>
		public string Address;

		/// <summary>
		/// UDP port of the host.
		/// </summary>
		public int Port;

		/// <summary>
		/// This host, port 11001.
		/// </summary>
		public RemoteHostToSend()
		{
			Address = "127.0.0.1";
			Port = 11001;
		}
	}
}
