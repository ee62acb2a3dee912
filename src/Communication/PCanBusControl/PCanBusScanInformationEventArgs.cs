/*
 * Parses a type-04 scan reply frame into an antenna number and a list of ScanInfo records, and
 * renders those records as a compact UDP line or as an indented screen listing. The constructor
 * checks the three header bytes, reads the antenna byte, decodes the rest as ASCII and splits it
 * on '|' into records. Each ScanInfo then splits its record on '~' into a type letter, an id and
 * any sensor fields. Both string methods read only what the constructor filled.
 */
using caltatra.DevTools.Converter;
using System;
using System.Collections.Generic;


namespace caltatra.DevTools.Communication.PCanBusControl
{
    public class PCanBusScanInformationEventArgs : EventArgs
    {
        public UInt32 PCanAddress;
        public byte AntNumber;
        public ScanInfo[] ScanInfos;

        public PCanBusScanInformationEventArgs(UInt32 _pcanAddress, byte[] _scanBytes)
        {
            /*
                BufferReaderInfo[0]    00H    StartReplyFrame Byte
                BufferReaderInfo[1]    01H    Version
                BufferReaderInfo[2]    04H    Type = 04: Scan Information
                BufferReaderInfo[3]    XXH    Antenna Number
                BufferReaderInfo[4]    XXH    ASCII Characters (max. 64)
            */

            if (_scanBytes[0] != 0)
                throw new ArgumentException("Version bytes not supported");
            if (_scanBytes[1] != 1)
                throw new ArgumentException("Version bytes not supported");
            if (_scanBytes[2] != 4)
                throw new ArgumentException("Is not Scan Information");

            PCanAddress = _pcanAddress;
            AntNumber = _scanBytes[3];

            List<byte> bl = new List<byte>();
            bl.AddRange(_scanBytes);

            // Drops the three header bytes and the antenna byte, so bl holds only the ASCII
            // payload.
            bl.RemoveRange(0, 4);

            if (bl.Count > 0)
            {
                string readString = ASCII.FromByteArray(bl.ToArray());
                // Example: the payload "A~1234|B~5678~T=20" gives two records; empty pieces from a
                // leading, trailing or doubled '|' are skipped below.
                string[] scaninfoStrings = readString.Split('|');

                List<ScanInfo> scanInfoList = new List<ScanInfo>();
                foreach (string scaninfo in scaninfoStrings)
                {
                    if (!string.IsNullOrEmpty(scaninfo))
                        scanInfoList.Add(new ScanInfo(scaninfo));
                }

                ScanInfos = scanInfoList.ToArray();
            }
            else
            {
                // An empty payload still yields an empty array, so the string methods can read
                // Length without a null check.
                ScanInfos = new ScanInfo[0];
            }
        }


        public string GetUdpString()
        {
            string msg = "";
            // Without records the result is an empty string, not the address alone.
            if( ScanInfos.Length > 0 )
            {
                msg += string.Format("{0:X8}", PCanAddress);
                msg += ",";
                msg += string.Format("{0}", AntNumber);
                msg += "/";
                // Each record is written as type~id~sensor… and followed by '|'; trailing
                // delimiters, tildes and CR/LF are trimmed after the loop. Example: address
                // 0x1200, antenna 2 and the records above give "00001200,2/A~1234|B~5678~T=20".
                foreach (ScanInfo info in ScanInfos)
                {
                    msg += string.Format("{0}~{1}", info.ScanType, info.Id);
                    if (info.SensorInfo != null)
                    { 
                        foreach (string s in info.SensorInfo)
                        {
                            msg += string.Format("~{0}", s);
                        }
                    }
                    // add delimiter
                    msg += "|";
                }
                // remove last unwanted "|"
                msg = msg.TrimEnd('|','~','\x0d','\x0a');
            }

            return msg;
        }

        public string GetScreenString()
        {
            string msg = "";
            if ((ScanInfos != null) && (ScanInfos.Length > 0))
            {
                foreach (ScanInfo info in ScanInfos)
                {
                    // The first record starts after one tab; each later record starts a new line
                    // indented by four tabs, and each sensor field gets its own line one tab
                    // deeper.
                    if (!string.IsNullOrEmpty(msg))
                    { 
                        // LineFeed ?
                        msg += "\r\n\t\t\t\t";
                    }
                    else
                    {
                        msg += "\t";
                    }
                    msg += string.Format(" {0} {1}", GetTagType(info.ScanType), info.Id);
                    if (info.SensorInfo != null)
                    {
                        foreach (string s in info.SensorInfo)
                        {
                            msg += "\r\n\t\t\t\t\t";
                            msg += string.Format(" {0}", s);
                        }
                    }
                }

            }

            return msg;
        }

        /// <summary>
        /// 'A' or 'L' give "HF", 'B' or 'M' give "UHF", and any other letter is shown in angle
        /// brackets, e.g. 'Z' gives "&lt;Z&gt;".
        /// </summary>
        private string GetTagType(char _scanType)
        {
            switch (_scanType)
            {
	            case 'A':
                case 'L':
                    return "HF";
	            case 'B':
                case 'M':
                    return "UHF";
	            default:
		            return "<" + _scanType + ">";
            }
        }
    }

    public class ScanInfo
    {
        public char ScanType;
        public string Id;
        public string[] SensorInfo;

        public ScanInfo(string _scanInfoString)
        {
            string[] items = _scanInfoString.Split('~');

            // A record without '~' throws here, and the ArgumentException also leaves the
            // PCanBusScanInformationEventArgs constructor.
            if (items.Length < 2)
                throw new ArgumentException("Not enough information");

            // An empty first field, as in "~1234", makes this index throw
            // IndexOutOfRangeException.
            ScanType = items[0][0];
            Id = items[1];

            // Everything after the id becomes SensorInfo; with exactly two fields it is an empty
            // array, not null.
            SensorInfo = new string[items.Length - 2];
            for (int i = 2; i < items.Length; i++)
                SensorInfo[i - 2] = items[i];
        }
    }
}
