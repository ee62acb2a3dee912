using System.Collections.Generic;

namespace caltatra.DevTools.Communication.Protocols
{
	/// <summary>
	/// Finds a reader's answer in the bytes received from the bus adapter.
	/// </summary>
	public static class ProtocolCheckPCan
	{
		/// <summary>
		/// Returns the data of the first complete bus frame sent by _remotePCan to _localPCan
		/// (see ProtocolCommands.getPCanCommand), or null. With _checkFrame the data must be a
		/// reader frame with a valid checksum; with _keepFrame the whole bus frame is returned.
		/// </summary>
		public static byte[] GetAnswer(byte[] _received, bool _checkFrame, bool _keepFrame, uint _localPCan, uint _remotePCan)
		{
			if (_received == null)
			{
				return null;
			}

			byte[] target = ProtocolCommands.GetAddressBytes(_localPCan);
			byte[] sender = ProtocolCommands.GetAddressBytes(_remotePCan);

			for (int start = 0; start + 10 <= _received.Length; start++)
			{
				if (!Matches(_received, start, target) || !Matches(_received, start + 4, sender))
				{
					continue;
				}

				int length = _received[start + 8] * 256 + _received[start + 9];
				if (start + 10 + length > _received.Length)
				{
					continue;
				}

				byte[] data = new byte[length];
				System.Array.Copy(_received, start + 10, data, 0, length);
				if (_checkFrame && !IsReaderFrame(data))
				{
					continue;
				}

				if (_keepFrame)
				{
					byte[] frame = new byte[length + 10];
					System.Array.Copy(_received, start, frame, 0, frame.Length);
					return frame;
				}
				return data;
			}

			return null;
		}

		/// <summary>
		/// True for a complete v4 frame (0x02 0x44, length, CRC16) or protocol 3000 frame (0x01
		/// 0x00, length, CRC16), also behind the protocol byte '3' or '"'.
		/// </summary>
		public static bool IsReaderFrame(byte[] _frame)
		{
			List<byte> frame = new List<byte>(_frame);
			if (frame.Count > 0 && (frame[0] == 51 || frame[0] == 34))
			{
				frame.RemoveAt(0);
			}

			if (frame.Count >= 6 && frame[0] == 0x02 && frame[1] == 0x44)
			{
				return frame.Count == frame[2] * 256 + frame[3] + 4 && IsCrcZero(frame);
			}
			if (frame.Count >= 5 && frame[0] == 0x01 && frame[1] == 0x00)
			{
				return frame.Count == frame[2] + 5 && IsCrcZero(frame);
			}
			return false;
		}

		private static bool IsCrcZero(List<byte> _frame)
		{
			byte[] crc = Checksum.GetCRC16(_frame);
			return crc[0] == 0 && crc[1] == 0;
		}

		private static bool Matches(byte[] _data, int _offset, byte[] _pattern)
		{
			for (int i = 0; i < _pattern.Length; i++)
			{
				if (_data[_offset + i] != _pattern[i])
				{
					return false;
				}
			}
			return true;
		}
	}
}
