using caltatra.DevTools.Converter;
using System;
using System.Collections.Generic;


namespace caltatra.DevTools.Communication.PCanBusControl
{
    /// <summary>
    /// Bus controller (PBC) report with its header fields and a list of per-module reader reports.
    /// </summary>
    public class PCanBusPbcInformationEventArgs : EventArgs
    {
        public int ReaderId;
        public string HwInfo;
        public string FwInfo;
        public byte Mode;
        public char ReaderType;
        public int NumModules;

        public List<PCanBusReaderInformationEventArgs> ModuleInfoList = new List<PCanBusReaderInformationEventArgs>();

        public UInt32 PCanAddress;
        private byte[] m_DetectBytes;

        public PCanBusPbcInformationEventArgs(UInt32 _pcanAddress, byte[] _detectBytes)
        {
            /*Buffer[0]	00H	StartReplyFrame
            Buffer[1]	01H	Version
            Buffer[2]	01H	Type = 01: PBC Information
            Buffer[3]	XXH	 Reader ID [7 ... 0]
            Buffer[4]	XXH	 Reader ID [15 ... 8]
            Buffer[5]	XXH	 Reader ID  [23 ... 16]
            Buffer[6]	XXH	 Hardware [MSB] (Encoded in BCD)
            Buffer[7]	XXH	 Hardware [LSB] (Encoded in BCD)
            Buffer[8]	XXH	 Firmware[MSB] (Encoded in BCD)
            Buffer[9]	XXH	 Firmware
            Buffer[10] XXH	 Firmware[LSB] (Encoded in BCD)
            Buffer[11] XXH	 Reader Mode
            Buffer[12] XXH	 Reader Type
            Buffer[13] XXH	 Number of Modules 
	                            00H	P222 (LF only, not used)
	                            01H	P350
	                            02H	P250
	                            03H	P4XX (not used)
	                            04H	P446 / P461
	                            05H	P250 3.10
                            */

            if (_detectBytes[0] != 0)
                throw new ArgumentException("Version bytes not supported");
            if (_detectBytes[1] != 1)
                throw new ArgumentException("Version bytes not supported");
            if (_detectBytes[2] != 1)
                throw new ArgumentException("Is not PBC Information");

            m_DetectBytes = _detectBytes;

            // The 24-bit reader ID is little-endian; e.g. bytes 01 02 03 give 0x030201 = 197121.
            ReaderId = (_detectBytes[3] +
                        (_detectBytes[4] * 256) +
                        (_detectBytes[5] * 65536));
            // The BCD bytes are printed as hex, so 0x12 0x05 shows as "12.05".
            HwInfo = string.Format("{0:X2}.{1:X2}", _detectBytes[6], _detectBytes[7]);
            FwInfo = string.Format("{0:X2}.{1:X2}.{2:X2}", _detectBytes[8], _detectBytes[9], _detectBytes[10]);
            Mode = _detectBytes[11];
            ReaderType = (char)_detectBytes[12];
            NumModules = _detectBytes[13];

            if (NumModules > 0)
            {
                List<byte> blist = new List<byte>();
                blist.AddRange(_detectBytes);
                blist.RemoveRange(0, 14);

                // Module records are 47 bytes each after the 14-byte header; a shorter leftover
                // tail is ignored.
                while (blist.Count >= 47)
                {
                    ModuleInfoList.Add(new PCanBusReaderInformationEventArgs(_pcanAddress, blist.GetRange(0, 47).ToArray()));
                    blist.RemoveRange(0, 47);
                }

                // Extra complete records beyond NumModules are dropped; fewer than NumModules are
                // kept as they are.
                while (ModuleInfoList.Count > NumModules)
                    ModuleInfoList.RemoveAt(ModuleInfoList.Count - 1);
            }

            PCanAddress = _pcanAddress;
        }

        public static bool IsPbcInfo(byte[] _detectBytes)
        {
            return (_detectBytes[0] == 0) &&
                    (_detectBytes[1] == 1) &&
                    (_detectBytes[2] == 1);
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
            // Shows only bits 8 to 15 of the address; e.g. 0x00001200 shows "12".
            return string.Format("{0:X2}\t{1}", (PCanAddress & 0xFF00) >> 8, "PBC");
        }
    }
}
