// Stand-in for the hardware around the library: one reader on a serial link (serial), the
// serial-to-CAN adapter with the bus devices of the table behind it (bus), or a network gateway
// to that bus taking MSS BUS_CMD messages on 127.0.0.1 (tcp). Not a rebuild of any product.
//   mono DeviceStandIn.exe <table> serial [address] | bus | tcp <port>
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using caltatra.DevTools.Communication.Protocols;
using caltatra.DevTools.Converter;
using caltatra.DevTools.DataStructures;

namespace DeviceStandIn
{
	/// <summary>
	/// Reads the table and plays the devices on stdin/stdout or on a loopback TCP port.
	/// </summary>
	public static class Program
	{
		private const string USAGE = "usage: mono DeviceStandIn.exe <table> serial [address] | bus | tcp <port>";

		/// <summary>
		/// Entry point; see USAGE.
		/// </summary>
		public static int Main(string[] _args)
		{
			if (_args.Length < 2)
			{
				Console.Error.WriteLine(USAGE);
				return 2;
			}
			List<Device> table = Device.ReadTable(_args[0]);
			switch (_args[1])
			{
				case "serial":
					Device device = _args.Length > 2
						? table.Find(d => d.Address == UInt32.Parse(_args[2], NumberStyles.HexNumber))
						: table.Find(d => d.Kind == "reader");
					if (device == null)
					{
						Console.Error.WriteLine("no such reader in the table");
						return 2;
					}
					RunSerial(table, device);
					return 0;
				case "bus":
					RunBus(table);
					return 0;
				case "tcp":
					if (_args.Length > 2)
					{
						RunTcp(table, Int32.Parse(_args[2]));
						return 0;
					}
					break;
			}
			Console.Error.WriteLine(USAGE);
			return 2;
		}

		/// <summary>
		/// One reader: raw request frames in, answer frames out. Garbage is skipped, an
		/// incomplete request is kept until more bytes come.
		/// </summary>
		private static void RunSerial(List<Device> _table, Device _device)
		{
			Stream input = Console.OpenStandardInput();
			Stream output = Console.OpenStandardOutput();
			List<byte> received = new List<byte>();
			byte[] buffer = new byte[1024];
			int count;
			while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
			{
				received.AddRange(new ArraySegment<byte>(buffer, 0, count));
				int start;
				int length;
				while (Answers.FindRequest(received, out start, out length))
				{
					byte[] request = received.GetRange(start, length).ToArray();
					received.RemoveRange(0, start + length);
					Write(output, Answers.Answer(_device, _table, request));
				}
				while (received.Count > 0 && received[0] != 0x01 && received[0] != 0x02)
				{
					received.RemoveAt(0);
				}
				if (received.Count > 4096)
				{
					received.RemoveRange(0, received.Count - 4096);
				}
			}
		}

		/// <summary>
		/// The adapter: every complete bus frame is echoed, then the device at its target address
		/// answers with [request's sender][device address][len][answer frame].
		/// </summary>
		private static void RunBus(List<Device> _table)
		{
			Stream input = Console.OpenStandardInput();
			Stream output = Console.OpenStandardOutput();
			List<byte> received = new List<byte>();
			byte[] buffer = new byte[1024];
			int count;
			while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
			{
				received.AddRange(new ArraySegment<byte>(buffer, 0, count));
				while (received.Count >= 10 && received.Count >= 10 + received[8] * 256 + received[9])
				{
					byte[] frame = received.GetRange(0, 10 + received[8] * 256 + received[9]).ToArray();
					received.RemoveRange(0, frame.Length);
					Write(output, frame);
					uint sender;
					uint target;
					byte[] answer = DeviceAnswer(_table, frame, out sender, out target);
					if (answer != null)
					{
						Write(output, ProtocolCommands.getPCanCommand(sender, target, answer));
					}
				}
			}
		}

		/// <summary>
		/// The gateway: MSS BUS_CMD messages (data = hex of a bus frame) on 127.0.0.1:_port, one
		/// connection after another; answers with the device's answer frame, or nothing.
		/// </summary>
		private static void RunTcp(List<Device> _table, int _port)
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, _port);
			listener.Start();
			byte[] buffer = new byte[4096];
			while (true)
			{
				using (TcpClient client = listener.AcceptTcpClient())
				{
					try
					{
						NetworkStream stream = client.GetStream();
						string text = "";
						int count;
						while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
						{
							text += ASCII.FromByteArray(new ArraySegment<byte>(buffer, 0, count).ToArray());
							text = HandleMessages(_table, _port, text, stream);
						}
					}
					catch (IOException)
					{
					}
				}
			}
		}

		/// <summary>
		/// Answers every complete message in _text; returns what is left (an incomplete message).
		/// </summary>
		private static string HandleMessages(List<Device> _table, int _port, string _text, Stream _stream)
		{
			while (true)
			{
				int start = _text.IndexOf("MSS;", StringComparison.Ordinal);
				if (start < 0)
				{
					return _text.Length > 3 ? _text.Substring(_text.Length - 3) : _text;
				}
				int next = _text.IndexOf("MSS;", start + 4, StringComparison.Ordinal);
				string packet = next < 0 ? _text.Substring(start) : _text.Substring(start, next - start);
				MssUdpMessage request = MssUdpMessage.FromPacketString(packet);
				byte[] frame = request == null || request.CmdStr != ProtocolCommands.BUS_CMD ? null : BusFrame(request.UDP_DataStr.Trim());
				if (frame == null && next < 0)
				{
					return _text.Substring(start);
				}
				_text = next < 0 ? "" : _text.Substring(next);
				if (frame == null)
				{
					continue;
				}
				uint sender;
				uint target;
				byte[] answer = DeviceAnswer(_table, frame, out sender, out target);
				if (answer != null)
				{
					string data = String.Format("{0:X8}{1:X8}", sender, target) + HEXString.FromByteArray(answer);
					MssUdpMessage reply = new MssUdpMessage(request.SenderAddress, "127.0.0.1", _port, request.SenderPort, ProtocolCommands.BUS_CMD, data, DateTime.Now);
					Write(_stream, ASCII.ToByteArray(reply.ToPacketString()));
				}
			}
		}

		/// <summary>
		/// The complete bus frame at the start of the hex text, or null.
		/// </summary>
		private static byte[] BusFrame(string _hex)
		{
			byte[] bytes;
			try
			{
				bytes = HEXString.ToByteArray(_hex);
			}
			catch (FormatException)
			{
				return null;
			}
			if (bytes.Length < 10 || bytes.Length < 10 + bytes[8] * 256 + bytes[9])
			{
				return null;
			}
			return new ArraySegment<byte>(bytes, 0, 10 + bytes[8] * 256 + bytes[9]).ToArray();
		}

		/// <summary>
		/// The answer frame of the device at the bus frame's target address to the request in the
		/// frame's data, or null (no such device, no request, or no answer to it).
		/// </summary>
		private static byte[] DeviceAnswer(List<Device> _table, byte[] _busFrame, out uint _sender, out uint _target)
		{
			_target = BigEndian(_busFrame, 0);
			_sender = BigEndian(_busFrame, 4);
			uint target = _target;
			Device device = _table.Find(d => d.Address == target);
			byte[] data = new ArraySegment<byte>(_busFrame, 10, _busFrame.Length - 10).ToArray();
			int start;
			int length;
			if (device == null || !Answers.FindRequest(data, out start, out length))
			{
				return null;
			}
			return Answers.Answer(device, _table, new ArraySegment<byte>(data, start, length).ToArray());
		}

		private static uint BigEndian(byte[] _bytes, int _offset)
		{
			return (uint)(_bytes[_offset] << 24 | _bytes[_offset + 1] << 16 | _bytes[_offset + 2] << 8 | _bytes[_offset + 3]);
		}

		private static void Write(Stream _stream, byte[] _bytes)
		{
			if (_bytes != null)
			{
				_stream.Write(_bytes, 0, _bytes.Length);
				_stream.Flush();
			}
		}
	}
}
