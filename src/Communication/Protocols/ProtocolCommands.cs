using System;
using System.Collections.Generic;
using caltatra.DevTools.Converter;
using caltatra.DevTools.DataStructures;

namespace caltatra.DevTools.Communication.Protocols
{
	/// <summary>
	/// Builds the frames that carry reader commands.
	/// </summary>
	public static class ProtocolCommands
	{
		/// <summary>
		/// The command of the bus UDP and TCP messages carrying a bus frame.
		/// </summary>
		public const string BUS_CMD = "BUS_CMD";

		/// <summary>
		/// A bus frame: target address and sender address (4 bytes each, big-endian), the length
		/// of the data (2 bytes, big-endian), the data.
		/// </summary>
		public static byte[] getPCanCommand(uint _remotePCan, uint _localPCan, byte[] _data)
		{
			List<byte> frame = new List<byte>();
			frame.AddRange(GetAddressBytes(_remotePCan));
			frame.AddRange(GetAddressBytes(_localPCan));
			frame.Add((byte)(_data.Length >> 8));
			frame.Add((byte)_data.Length);
			frame.AddRange(_data);
			return frame.ToArray();
		}

		/// <summary>
		/// A protocol 3000 request: 0x01, command, length of the data, the data, CRC16. With
		/// _addProtocolByte the byte '3' that marks protocol 3000 on bus and Bluetooth links
		/// follows.
		/// </summary>
		public static byte[] get3000Command(byte _cmd, byte[] _data, bool _addProtocolByte)
		{
			List<byte> frame = new List<byte>();
			frame.Add(0x01);
			frame.Add(_cmd);
			frame.Add((byte)_data.Length);
			frame.AddRange(_data);
			frame.AddRange(Checksum.GetCRC16(frame));
			if (_addProtocolByte)
			{
				frame.Add(51);
			}
			return frame.ToArray();
		}

		/// <summary>
		/// An MSS message (command BUS_CMD unless _cmd is given) carrying the bus frame as hex.
		/// </summary>
		public static byte[] getUdpCommand(string _remoteIP, string _localIP, string _localPort, string _remotePort, string _cmd, byte[] _pCanFrame)
		{
			int localPort;
			int remotePort;
			Int32.TryParse(_localPort, out localPort);
			Int32.TryParse(_remotePort, out remotePort);

			return ASCII.ToByteArray(new MssUdpMessage(
				_remoteIP,
				_localIP,
				localPort,
				remotePort,
				_cmd ?? BUS_CMD,
				HEXString.FromByteArray(_pCanFrame),
				DateTime.Now).ToPacketString());
		}

		internal static byte[] GetAddressBytes(uint _address)
		{
			return new byte[] { (byte)(_address >> 24), (byte)(_address >> 16), (byte)(_address >> 8), (byte)_address };
		}
	}
}
