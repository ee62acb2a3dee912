using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace caltatra.DevTools.Communication.SerialPort
{
	/// <summary>
	/// A UDP link used like a serial port: writes go to the remote end point as one datagram each,
	/// received datagrams are read as one byte stream. Line settings are ignored.
	/// </summary>
	public class UDPSerialPort : BASESerialPort
	{
		private IPEndPoint m_local;
		private IPEndPoint m_remote;
		private UdpClient m_client;
		private List<byte> m_received = new List<byte>();

		/// <summary>
		/// A link from _localPort on any local address to _remote.
		/// </summary>
		public UDPSerialPort(int _localPort, IPEndPoint _remote)
			: this(new IPEndPoint(IPAddress.Any, _localPort), _remote)
		{
		}

		/// <summary>
		/// A link from _local to _remote.
		/// </summary>
		public UDPSerialPort(IPEndPoint _local, IPEndPoint _remote)
		{
			m_local = _local;
			m_remote = _remote;
			PortName = "UDP";
		}

		/// <summary>
		/// True while the socket is bound.
		/// </summary>
		public override bool IsOpen
		{
			get { return m_client != null; }
		}

		/// <summary>
		/// Bytes of the datagrams received and not read yet; 0 while closed.
		/// </summary>
		public override int BytesToRead
		{
			get
			{
				if (m_client == null)
				{
					return 0;
				}
				while (m_client.Available > 0)
				{
					IPEndPoint from = null;
					m_received.AddRange(m_client.Receive(ref from));
				}
				return m_received.Count;
			}
		}

		/// <summary>
		/// Binds the socket to the local end point.
		/// </summary>
		public override void Open()
		{
			m_received.Clear();
			m_client = new UdpClient(m_local);
		}

		/// <summary>
		/// Closes the socket.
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
			int count = Math.Min(_count, BytesToRead);
			m_received.CopyTo(0, _buffer, _offset, count);
			m_received.RemoveRange(0, count);
			return count;
		}

		/// <summary>
		/// Sends _count bytes of _buffer from _offset as one datagram to the remote end point.
		/// </summary>
		public override void Write(byte[] _buffer, int _offset, int _count)
		{
			byte[] datagram = new byte[_count];
			Array.Copy(_buffer, _offset, datagram, 0, _count);
			m_client.Send(datagram, _count, m_remote);
		}
	}
}
