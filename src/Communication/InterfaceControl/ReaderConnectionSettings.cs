namespace caltatra.DevTools.Communication.InterfaceControl
{
	/// <summary>
	/// The link InterfaceControl talks on: the serial port (PortPrefix + PortNumber, e.g. "COM2")
	/// and the bus addresses of the host and of the device the commands go to.
	/// </summary>
	public class ReaderConnectionSettings
	{
		/// <summary>
		/// True for a device on the bus; InterfaceControl always sends bus frames.
		/// </summary>
		public bool IsPCanReader;

		/// <summary>
		/// The host's own bus address: the sender of each bus frame.
		/// </summary>
		public uint LocalPCanAddr;

		/// <summary>
		/// The device the next command of the list goes to; read when the command is sent.
		/// </summary>
		public volatile uint RemotePCanAddr;

		/// <summary>
		/// The port name without its number, e.g. "COM".
		/// </summary>
		public string PortPrefix;

		/// <summary>
		/// The port number, e.g. 2 for "COM2".
		/// </summary>
		public short PortNumber;

		/// <summary>
		/// The kind of port; 0 is a serial port, the only one there is.
		/// </summary>
		public int PortType;

		/// <summary>
		/// The baud rate of the serial port.
		/// </summary>
		public uint Baudrate;
	}
}
