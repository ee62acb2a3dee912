/*
 * Decodes a UHF tag's bytes into the two-byte PC word, up to two extended words and the remaining
 * UII bytes, and offers views of them: hex, ASCII, flag bits and, for tags flagged as UID, parsed
 * UHF_TagUID, UHF_TagUID_QC and UHF_TagUID_MSS objects. The static decoders walk a reader's
 * read-EPC answer, cut it into per-tag byte runs, pull out any RSSI triplets and hand each run to
 * the constructor. GetDefaultTextRepresentation picks the richest text that parses and falls back
 * to hex.
 */
using System;
using System.Collections.Generic;
using caltatra.DevTools.Converter;

namespace caltatra.DevTools.DataStructures.UHF
{
    public class UHF_TagUII
    {
        public byte[] PC;
        public byte[] XPC_W1;
        public byte[] XPC_W2;
        public byte[] UII;

        public UHF_TagUII(byte[] _data)
        {
            if (_data.Length < 2)
                throw new Exception("Not enough bytes!");

            // cnt counts the header bytes to strip before the UII: 2 for PC, plus 2 for each
            // extended word found.
            int cnt = 2;

            PC = new byte[2];
            for (int k = 0; k < PC.Length; k++)
                PC[k] = _data[k];

            // Example: 32 00 80 00 00 00 AA BB has bit 0x02 set in PC[0] and bit 0x80 in
            // XPC_W1[0], so cnt becomes 6 and UII is AA BB; starting with 30 00 instead, cnt stays
            // 2 and all following bytes form the UII.
            if ((PC[0] & 0x02) != 0)	//UMI-(Extend) Control Bit = 1
            {
                if (_data.Length < 4)
                    throw new Exception("Not enough bytes!");

                XPC_W1 = new byte[2];
                for (int k = 0; k < XPC_W1.Length; k++)
                    XPC_W1[k] = _data[k + 2];

                cnt += 2;

                if ((XPC_W1[0] & 0x80) != 0)	//X Control Bit = 1
                {
                    if (_data.Length < 6)
                        throw new Exception("Not enough bytes!");

                    XPC_W2 = new byte[2];
                    for (int k = 0; k < XPC_W2.Length; k++)
                        XPC_W2[k] = _data[k + 4];

                    cnt += 2;
                }
            }

            List<byte> dl = new List<byte>();
            dl.AddRange(_data);
            dl.RemoveRange(0, cnt);

            UII = dl.ToArray();
        }


        /// <summary>
        /// Bit 0x01 of PC[0] selects the UID reading; when clear the tag is treated as EPC, which
        /// changes how GetASCII, GetAFI and the attribute bits read PC[1] and the UII.
        /// </summary>
        public bool IsUID { get { return ((PC[0] & 0x01) != 0) ? true : false; } }
        public bool IsEPC { get { return !IsUID; } }

        public byte[] GetUIIBytes() { return UII; }
        public string GetStringHEX()
        {
            if (UII.Length <= 0)
                return "<empty code>";

            return caltatra.DevTools.Converter.HEXString.FromByteArray(UII, " ");
        }

        /// <summary>
        /// EPC bytes decode as 8-bit ASCII, UID bytes through ASCII_6bit from offset 0; an empty
        /// UII gives "" rather than the "&lt;empty code&gt;" text of GetStringHEX.
        /// </summary>
        public string GetASCII()
        {
            if (UII.Length <= 0)
                return "";
            if (IsEPC)
                return caltatra.DevTools.Converter.ASCII.FromByteArray(UII);
            else
                return caltatra.DevTools.Converter.ASCII_6bit.ToASCIIString(UII,0);
        }

        public byte GetAFI()
        {
            if (IsUID)
                return PC[1];
            else
                return 0;
        }
        /// <summary>
        /// For EPC tags bits 7..1 of PC[1] are the attribute bits and bit 0 the hazmat flag: PC[1]
        /// = 0x05 gives attribute bits 0x02 and IsEpcHazMat true.
        /// </summary>
        public byte GetEPCAttributeBits()
        {
            if (!IsUID)
                return (byte)((PC[1] & 0xFE) >> 1);
            else
                return 0;
        }
        public Boolean IsEpcHazMat()
        {
            if( IsUID )
                return false;
            return (PC[1] & 0x01) != 0 ? true : false;
        }

        /// <summary>
        /// Parses the ASCII text of the UII; a parse failure counts as not QC instead of throwing.
        /// </summary>
        public Boolean IsQC_UID
        {
            get
            {
                if (IsUID)
                {
                    try
                    {
                        UHF_TagUID uid = new UHF_TagUID(GetASCII());
                        return uid.IssuingAgencyCode == "QC";
                    }
                    catch { }
                }

                return false;
            }
        }

        /// <summary>
        /// Same test as IsQC_UID plus the rule that the company data starts with "MICS", so a true
        /// result implies IsQC_UID.
        /// </summary>
        public Boolean IsMssUID
        {
            get
            {
                if (IsUID)
                {
                    try
                    {
                        UHF_TagUID uid = new UHF_TagUID(GetASCII());
                        if (uid.IssuingAgencyCode == "QC")
                            if (uid.CompanyData.StartsWith("MICS"))
                                return true;
                    }
                    catch { }
                }

                return false;
            }
        }

        /// <summary>
        /// Unlike the two properties above, this parses the raw UII bytes rather than the ASCII
        /// text; an EPC tag or a failed parse gives null.
        /// </summary>
        public UHF_TagUID Get_UHF_TagUID()
        {
            if (IsUID)
            {
                try
                {
                    return new UHF_TagUID(UII);
                }
                catch { }
            }

            return null;
        }

        public UHF_TagUID_QC Get_UHF_TagUID_QC()
        {
            if (IsQC_UID)
            {
                try
                {
                    return new UHF_TagUID_QC(UII);
                }
                catch { }
            }

            return null;
        }

        /// <summary>
        /// Has no try block, so an exception from the UHF_TagUID_MSS constructor reaches the
        /// caller.
        /// </summary>
        public UHF_TagUID_MSS Get_UHF_TagUID_MSS()
        {
            if (IsMssUID)
                return new UHF_TagUID_MSS(this.UII);

            return null;
        }

        /// <summary>
        /// Order of preference: MSS text, else QC text, then the generic UID text, then hex. An MSS
        /// tag that fails to build skips the QC branch because of the else and goes on to the
        /// generic UID attempt.
        /// </summary>
        public string GetDefaultTextRepresentation()
        {
            if (IsUID)
            {
                try
                {
                    if (IsMssUID)
                    {
                        UHF_TagUID_MSS msstag = Get_UHF_TagUID_MSS();
                        if (msstag != null)
                            return msstag.UIDString;
                    }
                    else if (IsQC_UID)
                    {
                        UHF_TagUID_QC qcTag = Get_UHF_TagUID_QC();
                        if (qcTag != null)
                            return qcTag.UIDString;
                    }
                }
                catch { }

                try
                {
                    UHF_TagUID uidTag = Get_UHF_TagUID();
                    if (uidTag != null)
                        return uidTag.UIDString;
                }
                catch { }
            }

            return GetStringHEX();
        }




        /// <summary>
        /// Answer without antenna bytes: a count byte, then per tag a length byte and that many
        /// bytes. An odd length means the first three are RSSI: a 00 marker and a 16-bit
        /// two's-complement value in tenths. Example: length 0F, then 00 FF 38 gives
        /// (0x7F*256+0x38)-0x8000 = -200, i.e. -20.0, and the next 12 bytes form the tag.
        /// </summary>
        public static UHF_TagUII[] DecodeFromReadEPC(byte[] _readEpcAnswerData, bool _withAntByte, out double[] _rssiValues)
        {
            if (_readEpcAnswerData == null)
                throw new ArgumentNullException("_readEpcAnswerData is NULL");

            if (_withAntByte)
            {
                int[] antnums;
                return DecodeFromReadEPC_GetAntNums(_readEpcAnswerData, out antnums, out _rssiValues);
            }
            else
            {
                List<UHF_TagUII> tagList = new List<UHF_TagUII>();
                List<double> rssiList = new List<double>();

                List<byte> data = new List<byte>();

                byte count = _readEpcAnswerData[0];
                if (count > 0)
                {
                    data.AddRange(_readEpcAnswerData);
                    data.RemoveAt(0);

                    // The loop runs until the buffer is used up; a length larger than the bytes
                    // left makes GetRange throw ArgumentException.
                    while (data.Count > 0)
                    {
                        byte len = data[0];
                        data.RemoveAt(0);
                        if ((len % 2) != 0)
                        {
                            if (data[0] != 0)
                                throw new ArgumentException("RSSI format is wrong");

                            Int32 rssi = ((data[1] & 0x7F) * 256) + data[2];
                            if ((data[1] & 0x80) != 0)
                                rssi -= 0x8000;

                            double dblrssi = ((double)rssi) / 10.0f;
                            rssiList.Add(dblrssi);

                            data.RemoveRange(0, 3);
                            len -= 3;
                        }

                        tagList.Add(new UHF_TagUII(data.GetRange(0, len).ToArray()));
                        data.RemoveRange(0, len);

                        count--;
                    }
                }

                // RSSI values are added only for entries that carried them, so they line up with
                // the tags one-to-one only when every entry had RSSI; with none the array is null.
                if (rssiList.Count > 0)
                    _rssiValues = rssiList.ToArray();
                else
                    _rssiValues = null;

                return tagList.ToArray();
            }
        }


        /// <summary>
        /// Answer with antenna bytes: the first byte is skipped, then come groups of an antenna
        /// byte, a tag count and that many length-prefixed entries decoded as in DecodeFromReadEPC.
        /// Each tag's antenna is stored at the same index as the tag, so those two arrays have
        /// equal length.
        /// </summary>
        public static UHF_TagUII[] DecodeFromReadEPC_GetAntNums(byte[] _readEpcAnswerData, out int[] _antNumbers, out double[] _rssiValues)
        {
            if (_readEpcAnswerData == null)
                throw new ArgumentNullException("_readEpcAnswerData is NULL");

            List<UHF_TagUII> tagList = new List<UHF_TagUII>();
            List<int> antnumList = new List<int>();
            List<double> rssiList = new List<double>();

            List<byte> data = new List<byte>();

            // A zero first byte returns empty tag and antenna arrays and a null RSSI array.
            byte count = _readEpcAnswerData[0];
            if (count > 0)
            {
                data.AddRange(_readEpcAnswerData);
                data.RemoveAt(0);

                while (data.Count > 0)
                {
                    byte antenna = data[0];
                    count = data[1];
                    data.RemoveRange(0, 2);

                    while(count > 0)
                    {
                        byte len = data[0];
                        data.RemoveAt(0);
                        if ((len % 2) != 0)
                        {
                            if (data[0] != 0)
                                throw new ArgumentException("RSSI format is wrong");

                            Int32 rssi = ((data[1] & 0x7F) * 256) + data[2];
                            if ((data[1] & 0x80) != 0)
                                rssi -= 0x8000;

                            double dblrssi = ((double)rssi) / 10.0f;
                            rssiList.Add(dblrssi);

                            data.RemoveRange(0, 3);
                            len -= 3;
                        }

                        tagList.Add(new UHF_TagUII(data.GetRange(0, len).ToArray()));
                        data.RemoveRange(0, len);
                        
                        antnumList.Add(antenna);

                        --count;
                    }
                }
            }

            _antNumbers = antnumList.ToArray();
            if (rssiList.Count > 0)
                _rssiValues = rssiList.ToArray();
            else
                _rssiValues = null;

            return tagList.ToArray();
        }
    }
}
