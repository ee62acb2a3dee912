using System.IO.Ports;

namespace caltatra.DevTools.Communication.SerialPort
{
	/// <summary>
	/// A link to a reader that reads and writes bytes like a serial port. The line settings are
	/// kept here; port types without such lines take and ignore them.
	/// </summary>
	public abstract class BASESerialPort
	{
		/// <summary>
		/// The name of the port (a COM port name, "USB", a device node).
		/// </summary>
		public string PortName { get; set; }

		/// <summary>
		/// Speed in baud; 9600 until set.
		/// </summary>
		public int BaudRate { get; set; } = 9600;

		/// <summary>
		/// Parity of the line.
		/// </summary>
		public Parity Parity { get; set; } = Parity.None;

		/// <summary>
		/// Stop bits of the line.
		/// </summary>
		public StopBits StopBits { get; set; } = StopBits.One;

		/// <summary>
		/// Handshake of the line.
		/// </summary>
		public Handshake Handshake { get; set; } = Handshake.None;

		/// <summary>
		/// State of the RTS line.
		/// </summary>
		public bool RtsEnable { get; set; }

		/// <summary>
		/// State of the DTR line.
		/// </summary>
		public bool DtrEnable { get; set; }

		/// <summary>
		/// True while the port is open.
		/// </summary>
		public abstract bool IsOpen { get; }

		/// <summary>
		/// Received bytes not read yet; 0 while the port is closed.
		/// </summary>
		public abstract int BytesToRead { get; }

		/// <summary>
		/// Opens the port; throws when it cannot.
		/// </summary>
		public abstract void Open();

		/// <summary>
		/// Closes the port.
		/// </summary>
		public abstract void Close();

		/// <summary>
		/// Reads up to _count received bytes into _buffer at _offset and returns how many it read.
		/// </summary>
		public abstract int Read(byte[] _buffer, int _offset, int _count);

		/// <summary>
		/// Writes _count bytes of _buffer from _offset.
		/// </summary>
		public abstract void Write(byte[] _buffer, int _offset, int _count);
	}
}
