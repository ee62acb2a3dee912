using System;
using caltatra.DevTools.Converter;
using caltatra.DevTools.DataStructures;

namespace caltatra.DevTools.Communication.Protocols
{
	/// <summary>
	/// Finds a reader's answer in an MSS message received on UDP or TCP.
	/// </summary>
	public static class ProtocolCheckUdp
	{
		/// <summary>
		/// Reads a BUS_CMD answer sent from _remotePort: its data is the target address (8 hex
		/// digits, _localPCan), the sender (8 hex digits, _remotePCan) and the reader's frame as
		/// hex. Returns that frame, or null. _checkFrame and _keepFrame as in
		/// ProtocolCheckPCan.GetAnswer.
		/// </summary>
		public static byte[] GetAnswer(byte[] _received, bool _checkFrame, bool _keepFrame, string _localIP, int _localPort, string _remoteIP, int _remotePort, uint _localPCan, uint _remotePCan)
		{
			if (_received == null)
			{
				return null;
			}

			MssUdpMessage message = MssUdpMessage.FromPacketString(ASCII.FromByteArray(_received));
			if (message == null || message.CmdStr != ProtocolCommands.BUS_CMD || message.SenderPort != _remotePort)
			{
				return null;
			}

			string data = message.UDP_DataStr;
			if (data.Length < 16 || data.Length % 2 != 0
				|| !data.StartsWith(String.Format("{0:X8}{1:X8}", _localPCan, _remotePCan), StringComparison.OrdinalIgnoreCase))
			{
				return null;
			}

			byte[] frame = HEXString.ToByteArray(data.Substring(16));
			if (_checkFrame && !ProtocolCheckPCan.IsReaderFrame(frame))
			{
				return null;
			}

			return _keepFrame ? HEXString.ToByteArray(data) : frame;
		}
	}
}
