using System;
using System.Globalization;

namespace caltatra.DevTools.DataStructures
{
	/// <summary>
	/// One MSS message on UDP or TCP, in ASCII:
	/// MSS;targetAddress;targetPort;senderAddress;senderPort;yyyyMMddHHmmssfff;command;data
	/// The data is the rest of the packet and may hold any character.
	/// </summary>
	public class MssUdpMessage
	{
		private const string Prefix = "MSS";
		private const string TimeFormat = "yyyyMMddHHmmssfff";

		public string TargetAddress;
		public int TargetPort;
		public string SenderAddress;
		public int SenderPort;
		public string CmdStr;
		public string UDP_DataStr;
		public DateTime Time;

		/// <summary>
		/// A message from the local address and port to the remote ones.
		/// </summary>
		public MssUdpMessage(string _remoteAddress, string _localAddress, int _localPort, int _remotePort, string _cmd, string _data, DateTime _time)
		{
			TargetAddress = _remoteAddress;
			TargetPort = _remotePort;
			SenderAddress = _localAddress;
			SenderPort = _localPort;
			CmdStr = _cmd;
			UDP_DataStr = _data;
			Time = _time;
		}

		/// <summary>
		/// The message as packet text.
		/// </summary>
		public string ToPacketString()
		{
			return string.Join(";", new string[] { Prefix, TargetAddress, TargetPort.ToString(), SenderAddress, SenderPort.ToString(), Time.ToString(TimeFormat, CultureInfo.InvariantCulture), CmdStr, UDP_DataStr });
		}

		/// <summary>
		/// The message of a packet text, or null when the text is no MSS message.
		/// </summary>
		public static MssUdpMessage FromPacketString(string _packet)
		{
			if (_packet == null)
			{
				return null;
			}

			string[] parts = _packet.TrimEnd('\r', '\n', '\0').Split(new char[] { ';' }, 8);
			int targetPort;
			int senderPort;
			DateTime time;
			if (parts.Length != 8 || parts[0] != Prefix
				|| !int.TryParse(parts[2], out targetPort) || !int.TryParse(parts[4], out senderPort)
				|| !DateTime.TryParseExact(parts[5], TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out time))
			{
				return null;
			}

			return new MssUdpMessage(parts[1], parts[3], senderPort, targetPort, parts[6], parts[7], time);
		}
	}
}
