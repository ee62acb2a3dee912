// Stand-in for the devices on the bus and on a reader link: one line of the device table
// (a reader, a bus controller "PBC" or one of its module readers) and the names it keeps.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using caltatra.DevTools.Converter;

namespace DeviceStandIn
{
	/// <summary>
	/// One device of the table: `address key=value ...` (see the table format in stubs/devices.txt).
	/// </summary>
	public class Device
	{
		/// <summary>
		/// Bus address; a module has its module number in the low byte.
		/// </summary>
		public uint Address;

		/// <summary>
		/// "reader", "pbc" or "module".
		/// </summary>
		public string Kind = "reader";

		/// <summary>
		/// Reader ID (24 bits are sent).
		/// </summary>
		public int Id;

		/// <summary>
		/// Hardware version, 2 BCD bytes (hw=0105 gives 01 05).
		/// </summary>
		public byte[] Hw = new byte[2];

		/// <summary>
		/// Firmware version, 3 BCD bytes (fw=010203 gives 01 02 03).
		/// </summary>
		public byte[] Fw = new byte[3];

		/// <summary>
		/// The protocols the device speaks: '4' for v4, '3' for 3000.
		/// </summary>
		public string Protocol = "4";

		/// <summary>
		/// 125, 1356, 868 or 0 (not given).
		/// </summary>
		public int Freq;

		/// <summary>
		/// Friendly name, padded to 16 characters with blanks.
		/// </summary>
		public string FriendlyName = Pad("");

		/// <summary>
		/// Location name, padded to 16 characters with blanks.
		/// </summary>
		public string LocationName = Pad("");

		/// <summary>
		/// Number of antennas.
		/// </summary>
		public int Antennas = 1;

		/// <summary>
		/// The tags in the field: "type~id[~sensor]|type~id...".
		/// </summary>
		public string Tags = "";

		/// <summary>
		/// True if the device speaks the protocol ('3' or '4').
		/// </summary>
		public bool Speaks(char _protocol)
		{
			return Protocol.IndexOf(_protocol) >= 0;
		}

		/// <summary>
		/// A name cut or padded with blanks to 16 characters.
		/// </summary>
		public static string Pad(string _name)
		{
			return _name.PadRight(16).Substring(0, 16);
		}

		/// <summary>
		/// Reads the device table: one device a line, '#' starts a comment.
		/// </summary>
		public static List<Device> ReadTable(string _path)
		{
			List<Device> table = new List<Device>();
			foreach (string rawLine in File.ReadAllLines(_path))
			{
				string line = rawLine;
				int comment = line.IndexOf('#');
				if (comment >= 0)
				{
					line = line.Substring(0, comment);
				}
				string[] fields = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
				if (fields.Length == 0)
				{
					continue;
				}

				Device device = new Device();
				device.Address = UInt32.Parse(fields[0], NumberStyles.HexNumber);
				for (int i = 1; i < fields.Length; i++)
				{
					int eq = fields[i].IndexOf('=');
					string key = eq < 0 ? fields[i] : fields[i].Substring(0, eq);
					string value = eq < 0 ? "" : fields[i].Substring(eq + 1);
					switch (key)
					{
						case "kind": device.Kind = value; break;
						case "id": device.Id = Int32.Parse(value); break;
						case "hw": device.Hw = HEXString.ToByteArray(value); break;
						case "fw": device.Fw = HEXString.ToByteArray(value); break;
						case "protocol": device.Protocol = value; break;
						case "freq": device.Freq = Int32.Parse(value); break;
						case "name": device.FriendlyName = Pad(value); break;
						case "location": device.LocationName = Pad(value); break;
						case "antennas": device.Antennas = Int32.Parse(value); break;
						case "tags": device.Tags = value; break;
						default: throw new FormatException("unknown key '" + key + "' in: " + rawLine);
					}
				}
				if (device.Hw.Length != 2 || device.Fw.Length != 3)
				{
					throw new FormatException("hw needs 4 hex digits, fw 6: " + rawLine);
				}
				table.Add(device);
			}
			return table;
		}
	}
}
