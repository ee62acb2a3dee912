using System;
using System.IO;

namespace caltatra.DevTools.Communication.SerialPort
{
	/// <summary>
	/// The serial port the OS made for a reader on USB: on Linux the first /dev/ttyUSB* or
	/// /dev/ttyACM* node. Its PortName stays "USB".
	/// </summary>
	public class USBSerialPort : BASESerialPort
	{
		private COMSerialPort m_port = new COMSerialPort();

		/// <summary>
		/// True while the port is open.
		/// </summary>
		public override bool IsOpen
		{
			get { return m_port.IsOpen; }
		}

		/// <summary>
		/// Received bytes not read yet; 0 while the port is closed.
		/// </summary>
		public override int BytesToRead
		{
			get { return m_port.BytesToRead; }
		}

		/// <summary>
		/// Opens the first USB serial node with the line settings; throws when there is none.
		/// </summary>
		public override void Open()
		{
			string[] nodes = Directory.GetFiles("/dev", "ttyUSB*");
			if (nodes.Length == 0)
			{
				nodes = Directory.GetFiles("/dev", "ttyACM*");
			}
			if (nodes.Length == 0)
			{
				throw new IOException("No USB serial device");
			}
			Array.Sort(nodes, StringComparer.Ordinal);

			m_port.PortName = nodes[0];
			m_port.BaudRate = BaudRate;
			m_port.Parity = Parity;
			m_port.StopBits = StopBits;
			m_port.Handshake = Handshake;
			m_port.RtsEnable = RtsEnable;
			m_port.DtrEnable = DtrEnable;
			m_port.Open();
		}

		/// <summary>
		/// Closes the port.
		/// </summary>
		public override void Close()
		{
			m_port.Close();
		}

		/// <summary>
		/// Reads up to _count received bytes.
		/// </summary>
		public override int Read(byte[] _buffer, int _offset, int _count)
		{
			return m_port.Read(_buffer, _offset, _count);
		}

		/// <summary>
		/// Writes _count bytes of _buffer from _offset.
		/// </summary>
		public override void Write(byte[] _buffer, int _offset, int _count)
		{
			m_port.Write(_buffer, _offset, _count);
		}
	}
}
