namespace caltatra.DevTools.Communication.SerialPort
{
	/// <summary>
	/// A serial port of the OS (System.IO.Ports). The line settings are applied when it opens.
	/// </summary>
	public class COMSerialPort : BASESerialPort
	{
		private System.IO.Ports.SerialPort m_port = new System.IO.Ports.SerialPort();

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
			get { return m_port.IsOpen ? m_port.BytesToRead : 0; }
		}

		/// <summary>
		/// Opens the port named PortName with the line settings.
		/// </summary>
		public override void Open()
		{
			m_port.PortName = PortName;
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
