// Stand-in for what a reader, a bus controller (PBC) or a module reader answers to the requests
// the library sends (reader ID, HW info, SpcTrigger DETECT/SCAN/RESTART, 3000 reader ID and names).
// Every answer is computed from the device table and the request.
using System.Collections.Generic;
using caltatra.DevTools;
using caltatra.DevTools.Communication.Protocols.iIDv4;
using caltatra.DevTools.Converter;

namespace DeviceStandIn
{
	/// <summary>
	/// Finds reader requests in received bytes and builds the devices' answers.
	/// </summary>
	public static class Answers
	{
		private const byte CMD_3000_READER_ID = 0xF6;
		private const byte CMD_3000_WRITE = 0xE2;

		/// <summary>
		/// Finds the first complete request with a valid CRC: a v4 frame (02 44 LEN(2) ... CRC) or
		/// a 3000 frame (01 CMD LEN data CRC). Bytes before it are garbage. False if none yet.
		/// </summary>
		public static bool FindRequest(IList<byte> _bytes, out int _start, out int _length)
		{
			for (_start = 0; _start < _bytes.Count; _start++)
			{
				int left = _bytes.Count - _start;
				if (_bytes[_start] == 0x02 && left >= 4 && _bytes[_start + 1] == 0x44)
				{
					_length = _bytes[_start + 2] * 256 + _bytes[_start + 3] + 4;
					if (_length < 6)
					{
						continue;
					}
				}
				else if (_bytes[_start] == 0x01 && left >= 3)
				{
					_length = _bytes[_start + 2] + 5;
				}
				else
				{
					continue;
				}
				if (_length <= left && CrcIsZero(_bytes, _start, _length))
				{
					return true;
				}
			}
			_length = 0;
			return false;
		}

		/// <summary>
		/// The device's answer frame to a request frame (as found by FindRequest), or null when the
		/// device does not answer it.
		/// </summary>
		public static byte[] Answer(Device _device, List<Device> _table, byte[] _request)
		{
			if (_request[0] == 0x02)
			{
				byte[] payload = Slice(_request, 4, _request.Length - 6);
				string hex = HEXString.FromByteArray(payload);
				if (hex == "1010FF01" && _device.Speaks('4'))
				{
					return V4Answer(ReaderIdRecord(_device));
				}
				if (hex == "1028FF0100" && _device.Speaks('4'))
				{
					return V4Answer(HwInfoRecord(_device));
				}
				if (payload.Length >= 5 && payload[1] == (byte)Reader_CMDs.SpcTrigger && payload[4] == StdParams.GET_byte)
				{
					switch (ASCII.FromByteArray(Slice(payload, 5, payload.Length - 5)))
					{
						case "DETECT": return V4Answer(DetectRecord(_device, _table));
						case "SCAN": return V4Answer(ScanRecord(_device));
						case "RESTART": return V4Answer(new byte[] { 0x00, 0x01, 0x00 });
					}
				}
				return null;
			}

			byte[] data = Slice(_request, 3, _request[2]);
			if (_request[1] == CMD_3000_READER_ID && data.Length == 0 && _device.Speaks('3'))
			{
				return Answer3000(ReaderIdRecord(_device));
			}
			// Write 16 characters at 00 08 10 (friendly name) or 00 08 20 (location name).
			if (_request[1] == CMD_3000_WRITE && data.Length == 19 && data[0] == 0x00 && data[1] == 0x08)
			{
				string name = ASCII.FromByteArray(Slice(data, 3, 16));
				if (data[2] == 0x10)
				{
					_device.FriendlyName = name;
					return Answer3000(new byte[] { 0x00 });
				}
				if (data[2] == 0x20)
				{
					_device.LocationName = name;
					return Answer3000(new byte[] { 0x00 });
				}
			}
			return null;
		}

		/// <summary>
		/// ID bits 0-23 (little-endian), hw, the first two fw bytes, flags (0x80: 3-byte ID).
		/// </summary>
		private static byte[] ReaderIdRecord(Device _device)
		{
			return new byte[] { (byte)_device.Id, (byte)(_device.Id >> 8), (byte)(_device.Id >> 16),
				_device.Hw[0], _device.Hw[1], _device.Fw[0], _device.Fw[1], (byte)(_device.Id > 0xFFFF ? 0x80 : 0x00) };
		}

		/// <summary>
		/// 14 bytes: [7] protocols (bit 1 = 3000), [8] one ASIC, [9] SCA 3, [11] frequency bit.
		/// </summary>
		private static byte[] HwInfoRecord(Device _device)
		{
			byte[] record = new byte[14];
			record[7] = (byte)(_device.Speaks('3') ? 0x02 : 0x00);
			record[8] = 1;
			record[9] = 3;
			record[11] = (byte)(_device.Freq == 125 ? 1 : _device.Freq == 1356 ? 2 : _device.Freq == 868 ? 4 : 0);
			return record;
		}

		/// <summary>
		/// Type 1 for a PBC (header and a type-3 record per module of the table), else type 2.
		/// </summary>
		private static byte[] DetectRecord(Device _device, List<Device> _table)
		{
			if (_device.Kind != "pbc")
			{
				return InfoRecord(2, _device, 0);
			}
			List<Device> modules = _table.FindAll(d => d.Kind == "module" && (d.Address & 0xFFFFFF00) == _device.Address);
			modules.Sort((a, b) => a.Address.CompareTo(b.Address));
			List<byte> record = new List<byte>(Header(1, _device, modules.Count));
			foreach (Device module in modules)
			{
				record.AddRange(InfoRecord(3, module, (byte)module.Address));
			}
			return record.ToArray();
		}

		/// <summary>
		/// 47 bytes: header, one byte (the module number for type 3), friendly and location name.
		/// </summary>
		private static byte[] InfoRecord(byte _type, Device _device, byte _byte14)
		{
			List<byte> record = new List<byte>(Header(_type, _device, _device.Antennas));
			record.Add(_byte14);
			record.AddRange(ASCII.ToByteArray(_device.FriendlyName));
			record.AddRange(ASCII.ToByteArray(_device.LocationName));
			return record.ToArray();
		}

		/// <summary>
		/// 00 01 type id(3, LE) hw(2) fw(3) mode(0) type(0) count.
		/// </summary>
		private static byte[] Header(byte _type, Device _device, int _count)
		{
			return new byte[] { 0x00, 0x01, _type, (byte)_device.Id, (byte)(_device.Id >> 8), (byte)(_device.Id >> 16),
				_device.Hw[0], _device.Hw[1], _device.Fw[0], _device.Fw[1], _device.Fw[2], 0x00, 0x00, (byte)_count };
		}

		/// <summary>
		/// 00 01 04, antenna 1, the tags of the table as ASCII.
		/// </summary>
		private static byte[] ScanRecord(Device _device)
		{
			List<byte> record = new List<byte>(new byte[] { 0x00, 0x01, 0x04, 0x01 });
			record.AddRange(ASCII.ToByteArray(_device.Tags));
			return record.ToArray();
		}

		/// <summary>
		/// 02 44 LEN(2) STATUS 0 data CRC16.
		/// </summary>
		private static byte[] V4Answer(byte[] _data)
		{
			int length = _data.Length + 3;
			List<byte> frame = new List<byte>(new byte[] { 0x02, 0x44, (byte)(length >> 8), (byte)length, 0x00 });
			frame.AddRange(_data);
			frame.AddRange(Checksum.GetCRC16(frame));
			return frame.ToArray();
		}

		/// <summary>
		/// 01 00 LEN data CRC16.
		/// </summary>
		private static byte[] Answer3000(byte[] _data)
		{
			List<byte> frame = new List<byte>(new byte[] { 0x01, 0x00, (byte)_data.Length });
			frame.AddRange(_data);
			frame.AddRange(Checksum.GetCRC16(frame));
			return frame.ToArray();
		}

		private static bool CrcIsZero(IList<byte> _bytes, int _start, int _length)
		{
			byte[] crc = Checksum.GetCRC16(Slice(_bytes, _start, _length));
			return crc[0] == 0 && crc[1] == 0;
		}

		private static byte[] Slice(IList<byte> _bytes, int _start, int _length)
		{
			byte[] slice = new byte[_length];
			for (int i = 0; i < _length; i++)
			{
				slice[i] = _bytes[_start + i];
			}
			return slice;
		}
	}
}
