/*
 * Turns reader reply frames into reader ID, protocol, frequency, baud rate and port type.
 * GetFromReaderID builds the object from a ReaderID reply, choosing a branch by its first byte
 * once an optional sequence byte is dropped; SetGetHWInfo then trims a hardware-info reply and, if
 * asked, overrides Frequency and Protocol from its capability bits. Both keep the trimmed bytes
 * and trace them in hex when Platform.IsMSSComputer is set.
 */
using System;
using System.Collections.Generic;

using caltatra.DevTools.Converter;

namespace caltatra.DevTools.Communication.ReaderCheck.Parameters
{
	#region class: ResultInfo
	/// <summary>
	/// Summary description for ResultInfo.
	/// </summary>
	public class ResultInfo
	{
		public int			ReaderID;
		public short		Protocol;
		public short		Frequency;
		public UInt32		Baudrate;
		public short		PortType;

		public byte[]		ReaderIdAnswerBytes;
		public byte[]		GetHWInfoAnswerBytes;

		/// <summary>
		/// Indexes in AutoDetectSteps count from this trimmed list, so its byte 0 is the sixth raw
		/// byte.
		/// </summary>
		public void			SetGetHWInfo(byte[] _getHW, bool _autoDetect)
		{
			List<byte> answer = new List<byte>();
			answer.AddRange(_getHW);

			//ASIC, SC, SZN and Version removed and last two bytes (checksum) removed
			answer.RemoveRange(0, 5);
			answer.RemoveRange(answer.Count - 2, 2);

			GetHWInfoAnswerBytes = answer.ToArray();

			if (Platform.IsMSSComputer)
				Tracer.WriteLine("HW Info: "+ HEXString.FromByteArray(answer.ToArray(), " "));

			if (_autoDetect)
				AutoDetectSteps(answer);
		}

		/// <summary>
		/// Acts only on at least 14 trimmed bytes with byte 8 nonzero; otherwise Frequency and
		/// Protocol are left as they were.
		/// </summary>
		private void		AutoDetectSteps(List<byte> answer)
		{
			//shortest answer possible:
			// 00 80 38 0D 04 F8 01
			if (answer.Count < 14)
				return;

			int KIT_ASIC					= 8;
			int KIT_SCA						= 9;
			int KIT_FREQ_BYTE				= 11;
			int KIT_AVAILABLE_PROTOCOLS		= 7;

			//do not change! V4 or Reader Chip2
			if (answer[KIT_ASIC] >= 1)
			{
				Tracer.WriteLine("Num of ASICs: " + answer[KIT_ASIC]);

				// With byte 9 below 3, Frequency is not read here, so the switch below uses the
				// value it already held, such as one set by GetFromReaderID.
				if (answer[KIT_SCA] >=3)
				{
					Tracer.WriteLine(string.Format("Freq Byte: 0x{0:X2}", answer[KIT_FREQ_BYTE]));

					// Later bit tests win: a frequency byte of 0x06 sets 1356, then 868.
					if ((answer[KIT_FREQ_BYTE] & 1) != 0)
						 Frequency			= 125;

					if ((answer[KIT_FREQ_BYTE] & 2) != 0)
						Frequency			= 1356;

					if ((answer[KIT_FREQ_BYTE] & 4) != 0)
						Frequency			= 868;
				}

				//4000
				Protocol					= 4;
				
				// Protocol starts at 4 and drops only at 125 or 1356; at 125 with bits 0 and 1 of
				// byte 7 both set, 3 replaces 2.
				switch (Frequency)
				{
					
					case 125:
						//2000 available
						if ((answer[KIT_AVAILABLE_PROTOCOLS] & 1) != 0) 
						{
							Protocol						= 2;
							Tracer.WriteLine("Protocol changed to 2000");
						}
						//3000 available
						if ((answer[KIT_AVAILABLE_PROTOCOLS] & 2) != 0)
						{
							Protocol						= 3;
							Tracer.WriteLine("Protocol changed to 3000");
							break;
						}
						break;
					case 1356:
						//3000 available
						if ((answer[KIT_AVAILABLE_PROTOCOLS] & 2) != 0)
						{
							Protocol						= 3;
							Tracer.WriteLine("Protocol changed to 3000");
							break;
						}
						break;
				}
			}
		}

		public override string ToString()
		{
			string tmp = "";
			tmp	+= string.Format("ReaderID: {0}\n", this.ReaderID);
			tmp	+= string.Format("Protocol: {0}\n", this.Protocol);
			tmp	+= string.Format("Frequency: {0}\n", this.Frequency);
			tmp	+= string.Format("PortType: {0}\n", this.PortType);
			return tmp;
		}

		public static ResultInfo	GetFromReaderID(byte[] _answer, int _protocol, short _freq, bool _isUSB, bool _isBT)
		{
			List<byte> answer = new List<byte>();
			answer.AddRange(_answer);

			if (Platform.IsMSSComputer)
				Tracer.WriteLine("ReaderID answer: "+ HEXString.FromByteArray(answer.ToArray(), " "));

			ResultInfo ri				= new ResultInfo();

			// Port type 2 from the sequence byte outranks _isUSB and _isBT, and the branch test
			// below then reads the byte that followed it.
			if (answer[0] == 51 || answer[0] == 34)	//PORTTYPE_UNDEFINED
			{
				answer.RemoveAt(0);//remove sequence number: 51 or '3'
				ri.PortType				= 2;
				Tracer.WriteLine("Bluetooth reader! Sequence number removed");
			}
			else if (_isUSB)
			{
				ri.PortType				= 4;
			}
			else if (_isBT)
			{
				ri.PortType				= 2;
			}
			else
			{
				ri.PortType				= 0;
			}

			Tracer.WriteLine(string.Format("PortType: {0}", ri.PortType));

			ri.Frequency				= _freq;

			// 4000
			if (answer[0] == 0)
			{
				answer.RemoveRange(0 , 10);

				// Bytes 31 and 32 are read as digit characters: '1' (49) and '2' (50) give (50-48)
				// + (49-48)*256 = 258.
				ri.ReaderID				= ((answer[32] - 48) + (answer[31] - 48) * 256) & 0xFFFF;

				ri.Protocol				= 4097;
				ri.Baudrate				= 115200;
				Tracer.WriteLine("CAEN Reader detected");
			}
			//2000 or 3000
			else if (answer[0] == 1)
			{
				// This branch drops a three-byte header, the others five; every branch except the
				// first also drops the last two bytes.
				answer.RemoveRange(0, 3);
				answer.RemoveRange(answer.Count - 2, 2);

				switch (_protocol)
				{
					case 2:
						// With the top two bits of byte 7 equal to 10, the ID spans three
						// little-endian bytes, else two: 34 12 05 gives 0x051234 = 332340, or
						// 0x1234 = 4660.
						if ((answer[7] & 0xC0) == 0x80)
							ri.ReaderID			= answer[2] * 65536 + answer[1] * 256 + answer[0];
						else
							ri.ReaderID			= answer[1] * 256 + answer[0];
						ri.Protocol				= 2;
						// A frequency argument of 255 becomes 1356 here and in the 3000 and LEGIC
						// branches, but not for V4.
						if (_freq == 255)
							ri.Frequency		= 1356;
						ri.Baudrate				= 19200;
						Tracer.WriteLine("2000 Protocol Reader detected");
						break;
					case 3:
					default:
						if ((answer[7] & 0xC0) == 0x80)
							ri.ReaderID			= answer[2] * 65536 + answer[1] * 256 + answer[0];
						else
							ri.ReaderID			= answer[1] * 256 + answer[0];
						ri.Protocol				= 3;
						if (_freq == 255)
							ri.Frequency		= 1356;
						ri.Baudrate				= 57600;
						Tracer.WriteLine("3000 Protocol Reader detected");
						break;
				}
			}
			// 4-Level Reader
			else if (answer[0] == 2)//4 Level Version (V4)
			{
				answer.RemoveRange(0 , 5);
				answer.RemoveRange(answer.Count - 2, 2);

				if ((answer[7] & 0xC0) == 0x80)
					ri.ReaderID				= answer[2] * 65536 + answer[1] * 256 + answer[0];
				else
					ri.ReaderID				= answer[1] * 256 + answer[0];

				ri.Protocol					= 4;

				ri.Baudrate					= 57600;				
				Tracer.WriteLine("V4 Protocol Reader detected");

			}
			//LEGIC
			else
			{
				answer.RemoveRange(0 , 5);
				answer.RemoveRange(answer.Count - 2, 2);

				if ((answer[7] & 0xC0) == 0x80)
					ri.ReaderID				= answer[2] * 65536 + answer[1] * 256 + answer[0];
				else
					ri.ReaderID				= answer[1] * 256 + answer[0];

				ri.Protocol					= 4098;
				if (_freq == 255)
					ri.Frequency			= 1356;

				ri.Baudrate					= 115200;
				Tracer.WriteLine("LEGIC Reader detected");
			}

			if (Platform.IsMSSComputer)
				Tracer.WriteLine("ReaderID: " + HEXString.FromByteArray(answer.ToArray(), " "));

			ri.ReaderIdAnswerBytes		= answer.ToArray();
			return ri;
		}
	}
	#endregion

}
