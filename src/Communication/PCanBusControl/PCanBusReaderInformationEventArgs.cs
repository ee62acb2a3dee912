using caltatra.DevTools.Converter;
using System;
using System.Collections.Generic;
using System.Text;


namespace caltatra.DevTools.Communication.PCanBusControl
{
    /// <summary>
    /// Reader information report of type 2 or 3, with ID, versions, antenna count and two 16-byte
    /// names.
    /// </summary>
    public class PCanBusReaderInformationEventArgs : EventArgs
    {
        public int ReaderId;
        public string HwInfo;
        public string FwInfo;
        public byte Mode;
        public char ReaderType;
        public int NumAntennas;
        
        public string FriendlyName;
        public string LocationName;

        public UInt32 PCanAddress;
        private byte[] m_DetectBytes;

        public PCanBusReaderInformationEventArgs(UInt32 _pcanAddress, byte[] _detectBytes)
        {
            /*BufferReaderInfo[0]	00H	Start Reply Frame Byte
                BufferReaderInfo[1]	01H	Version
                BufferReaderInfo[2]	02H	Type = 02: Reader Information
                BufferReaderInfo[3]	XXH	 Reader ID [7 ... 0]
                BufferReaderInfo[4]	XXH	 Reader ID [15 ... 8]
                BufferReaderInfo[5]	XXH	 Reader ID  [23 ... 16]
                BufferReaderInfo[6]	XXH	 Hardware [MSB] (Encoded in BCD)
                BufferReaderInfo[7]	XXH	 Hardware [LSB] (Encoded in BCD)
                BufferReaderInfo[8]	XXH	 Firmware[MSB] (Encoded in BCD)
                BufferReaderInfo[9]	XXH	 Firmware
                BufferReaderInfo[10]	XXH	 Firmware[LSB] (Encoded in BCD)
                BufferReaderInfo[11]	XXH	 Reader Mode
                BufferReaderInfo[12]	XXH	 Reader Type
                BufferReaderInfo[13]	XXH	 Number of Antennas (2 / 4 / 8)
                BufferReaderInfo[14]	00H	 Friendly Name (16 Ascii characters max.)
                BufferReaderInfo[15]	00H	 “ “
                BufferReaderInfo[16]	00H	 “ “
                BufferReaderInfo[17]	00H	 “ “
                BufferReaderInfo[18]	00H	 “ “
                BufferReaderInfo[19]	00H	 “ “
                BufferReaderInfo[20]	00H	 “ “
                BufferReaderInfo[21]	00H	 “ “
                BufferReaderInfo[22]	00H	 “ “
                BufferReaderInfo[23]	00H	 “ “
                BufferReaderInfo[24]	00H	 “ “
                BufferReaderInfo[25]	00H	 “ “
                BufferReaderInfo[26]	00H	 “ “
                BufferReaderInfo[27]	00H	 “ “
                BufferReaderInfo[28]	00H	 “ “
                BufferReaderInfo[29]	00H	 “ “
                BufferReaderInfo[30]	00H	 Location Name (16 Ascii characters max.)
                BufferReaderInfo[31]	00H	 “ “
                BufferReaderInfo[32]	00H	 “ “
                BufferReaderInfo[33]	00H	 “ “
                BufferReaderInfo[34]	00H	 “ “
                BufferReaderInfo[35]	00H	 “ “
                BufferReaderInfo[36]	00H	 “ “
                BufferReaderInfo[37]	00H	 “ “
                BufferReaderInfo[38]	00H	 “ “
                BufferReaderInfo[39]	00H	 “ “
                BufferReaderInfo[40]	00H	 “ “
                BufferReaderInfo[41]	00H	 “ “
                BufferReaderInfo[42]	00H	 “ “
                BufferReaderInfo[43]	00H	 “ “
                BufferReaderInfo[44]	00H	 “ “
                BufferReaderInfo[45]	00H	 “ “
             
             New as from MicroScan3 with fixed address:
                02	Reader Information Type 02	e.g. Reader detected on BUS, BIG(18 bytes)
                03	Reader Information Type 03	e.g. 'Will Call message', LITTLE(18 bytes)
            */


            if (_detectBytes[0] != 0)
                throw new ArgumentException("Version bytes not supported");
            if (_detectBytes[1] != 1)
                throw new ArgumentException("Version bytes not supported");

            switch(_detectBytes[2])
            {
                case 2:
                case 3:
                    break;
                default: throw new ArgumentException("Is not Reader Information"); 
            }

            m_DetectBytes = _detectBytes;
            
            ReaderId = (_detectBytes[3] +
                        (_detectBytes[4] * 256) +
                        (_detectBytes[5] * 65536));
            HwInfo = string.Format("{0:X2}.{1:X2}", _detectBytes[6], _detectBytes[7]);
            FwInfo = string.Format("{0:X2}.{1:X2}.{2:X2}", _detectBytes[8], _detectBytes[9], _detectBytes[10]);
            Mode = _detectBytes[11];
            ReaderType = (char)_detectBytes[12];
            NumAntennas = _detectBytes[13];

            // PCanAddress is only 8 bits, Type 2 is BIG Reader
            PCanAddress = _pcanAddress;

            //  BIG Reader -> Remove 15 Bytes something different
            List<byte> blist = new List<byte>();
            blist.AddRange(_detectBytes);
            // Both types skip 15 bytes before the names; type 3 also puts byte 14 into the low
            // address byte.
            switch (_detectBytes[2])
            {
                case 2:   // BIG Reader 
                    blist.RemoveRange(0, 15);
                    break;
                case 3:   // LITTLE Reader
                    blist.RemoveRange(0, 15);
                    // E.g. address 0x00001200 with byte 14 = 0x05 becomes 0x00001205.
                    PCanAddress = (PCanAddress & 0xFFFFFF00) + _detectBytes[14];
                    break;
            }

            //  Friendly Name
            if (blist.Count >= 16)
            {
                FriendlyName = ASCII.FromByteArray(blist.GetRange(0, 16).ToArray());
                blist.RemoveRange(0, 16);
            }
            else
                FriendlyName = "";

            //  Location Name
            if (blist.Count >= 16)
            {
                LocationName = ASCII.FromByteArray(blist.GetRange(0, 16).ToArray());
                blist.RemoveRange(0, 16);
            }
            else
                LocationName = "";
        }

        public static bool IsReaderInfo(byte[] _detectBytes)
        {
            return (_detectBytes[0] == 0) &&
	                (_detectBytes[1] == 1) &&
	                (_detectBytes[2] == 2);
        }
        /// <summary>
        /// Recognizes type 3, which the constructor also accepts.
        /// </summary>
        public static bool IsModuleInfo(byte[] _detectBytes)
        {
            return (_detectBytes[0] == 0) &&
	                (_detectBytes[1] == 1) &&
	                (_detectBytes[2] == 3);
        }

        public string GetUdpString()
        {
            string msg = "";
            msg += string.Format("{0:X8}", PCanAddress);
            msg += ",";
            msg += HEXString.FromByteArray(m_DetectBytes);
            return msg;
        }

        public string GetScreenString()
        {
            string paddr = "";
            // A nonzero low byte (set for type 3) shows four hex digits, e.g. "1205"; otherwise
            // only the upper byte, e.g. "12".
            if ((PCanAddress & 0xFF) != 0)
                paddr = string.Format("{0:X4}", PCanAddress & 0xFFFF);
            else
                paddr = string.Format("{0:X2}", (PCanAddress & 0xFF00) >> 8);

            return string.Format("{0}\t{1}", paddr, "Reader");
        }
    }
}
