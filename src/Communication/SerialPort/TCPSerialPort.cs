using System.Net;
using System.Net.Sockets;

namespace caltatra.DevTools.Communication.SerialPort
{
	/// <summary>
	/// A TCP connection used like a serial port. Line settings are ignored.
	/// </summary>
	public class TCPSerialPort : BASESerialPort
	{
		private IPEndPoint m_local;
		private IPEndPoint m_remote;
		private TcpClient m_client;

		/// <summary>
		/// A connection to _remote from any local end point.
		/// </summary>
		public TCPSerialPort(IPEndPoint _remote)
			: this(null, _remote)
		{
		}

		/// <summary>
		/// A connection from _local to _remote.
		/// </summary>
		public TCPSerialPort(IPEndPoint _local, IPEndPoint _remote)
		{
			m_local = _local;
			m_remote = _remote;
			PortName = "TCP";
		}

		/// <summary>
		/// True while connected.
		/// </summary>
		public override bool IsOpen
		{
			get { return m_client != null && m_client.Connected; }
		}

		/// <summary>
		/// Received bytes not read yet; 0 while closed.
		/// </summary>
		public override int BytesToRead
		{
			get { return m_client != null ? m_client.Available : 0; }
		}

		/// <summary>
		/// Connects to the remote end point.
		/// </summary>
		public override void Open()
		{
			m_client = m_local != null ? new TcpClient(m_local) : new TcpClient();
			m_client.Connect(m_remote);
		}

		/// <summary>
		/// Closes the connection.
		/// </summary>
		public override void Close()
		{
			if (m_client != null)
			{
				m_client.Close();
				m_client = null;
			}
		}

		/// <summary>
		/// Reads up to _count received bytes.
		/// </summary>
		public override int Read(byte[] _buffer, int _offset, int _count)
		{
			return m_client.GetStream().Read(_buffer, _offset, _count);
		}

		/// <summary>
		/// Writes _count bytes of _buffer from _offset.
		/// </summary>
		public override void Write(byte[] _buffer, int _offset, int _count)
		{
			m_client.GetStream().Write(_buffer, _offset, _count);
		}
	}
}
