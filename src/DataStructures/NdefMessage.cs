using System;
using System.Collections.Generic;
using System.Linq;
using caltatra.DevTools.Converter;
using caltatra.DevTools.DataStructures.NFC.TLV_Blocks;

namespace caltatra.DevTools.DataStructures
{
    /// <summary>
    /// Implementation of the NDEF Message Format to create or read NdefMessages
    /// 
    /// Specification: NDEF, NFC Data Exchange Format V 1.0
    /// </summary>
    public class NdefMessage
    {
        private List<NdefRecord> RecordList;

        /// <summary>
        /// Returns the length of the NDEF Message Data
        /// 
        /// This length can be used to read the entirety of the NdefMessage from a byte array
        /// </summary>
        /// <param name="_messageHeaderBytes">The first four bytes of an NDEF Message</param>
        /// <returns>Length of the NDEF Message (index 2, 3) in bytes</returns>
        public static int GetNdefMessageDataLength(byte[] _messageHeaderBytes)
        {
            // Only the tag and the one-byte length are required here; the three-byte form is
            // checked separately once 0xFF is seen.
            if (_messageHeaderBytes.Length < 2)
                throw new ArgumentException("Not enough bytes for a NDEFMessage TLV");

            // 0x03 is the NDEF Message TLV tag; anything else is rejected, not skipped.
            if (_messageHeaderBytes[0] != (byte)TLV_Block.TlvTypes.NdefMessageTLV)
                throw new ArgumentException("Bytes do not represent an NDEFMessage");

            // A length byte of 0xFF marks the three-byte form: 0xFF followed by a big-endian
            // 16-bit length.
            if (_messageHeaderBytes[1] == 0xFF)
            {
                if (_messageHeaderBytes.Length < 4)
                    throw new ArgumentException("Not enough bytes for a NDEFMessage TLV");

                // Big-endian length, e.g. bytes 0x01 0x2C give 1 * 256 + 44 = 300.
                return _messageHeaderBytes[2] * 256 + _messageHeaderBytes[3];
            }

            // Short form: the single length byte is the value length, 0 to 254.
            return _messageHeaderBytes[1];
        }

        /// <summary>
        /// Constructor
        /// 
        /// An NdefMessage contains a sequence of NdefRecords
        /// </summary>
        public NdefMessage()
        {
            RecordList = new List<NdefRecord>();
        }

        /// <summary>
        /// Constructor to build the NdefMessage from a given sequence of byte values
        /// </summary>
        /// <param name="_messageBytes">Value of the first NDEFMessage TLV from an NDEF Container</param>
        public NdefMessage(byte[] _messageBytes)
            : this()
        {
            // Checks that tag and length byte exist; the three-byte length is checked below once
            // 0xFF is seen.
            if (_messageBytes.Length < 2)
                throw new ArgumentException("Not enough bytes to contain an NDEF Message");

            if (_messageBytes[0] != (byte)TLV_Block.TlvTypes.NdefMessageTLV)
                throw new ArgumentException("Bytes do not represent an NDEFMessage");

            int valueLength = 0;

            if (_messageBytes[1] == 0xFF)
            {
                if (_messageBytes.Length < 4)
                    throw new ArgumentException("Not enough bytes to contain an NDEF Message");

                // Three-byte form, e.g. 0xFF 0x01 0x00 gives valueLength = 256.
                valueLength = _messageBytes[2] * 256 + _messageBytes[3];
            }
            else
            {
                valueLength = _messageBytes[1];
            }

            // The value bytes must follow the tag and the one- or three-byte length field.
            if (_messageBytes.Length - (_messageBytes[1] == 0xFF ? 4 : 2) < valueLength)
                throw new ArgumentException("Not enough bytes to complete NDEF MEssage! Expected >= " + valueLength);

            // Copies the input so the TLV header can be stripped without touching the caller's
            // array.
            List<byte> by = new List<byte>();

            by.AddRange(_messageBytes);

            by.RemoveAt(0);
            // The header size is picked from the 0xFF marker, as the length was read above.
            if (_messageBytes[1] != 0xFF)
            {
                by.RemoveAt(0);
            }
            else
            {
                by.RemoveRange(0, 3);
            }

            // Only the first valueLength bytes are parsed; anything after the TLV value, such as a
            // terminator TLV, is ignored. A record that cannot be parsed throws to the caller.
            RecordList.AddRange(NdefRecord.GetRecords(by.GetRange(0, valueLength).ToArray()));
        }

        /// <summary>
        /// Adds a record to the NDEF Message
        /// 
        /// When a record is added, the MessageEnd bit of the previously added record is set to false (not last)
        /// Do not change this value manually!
        /// 
        /// If the record is the first record added to the NDEF Message, the first MessageEnd bit is set to 'true', too ('last' record)
        /// </summary>
        /// <param name="_tnf">Value for the Type Name Field (Field for further identification of the type)</param>
        /// <param name="_type">Type field value (i.e. application/vnd.caltatra.ComponentConfig)</param>
        /// <param name="_payload">Bytes that describe the NDEF Record</param>
        public void AddRecord(byte _tnf, byte[] _type, byte[] _payload)
        {
            // Keeps MessageBegin set only on the first record and MessageEnd only on the last.
            switch (RecordList.Count)
            {
                case 0:
                    // The short constructor sets both MessageBegin and MessageEnd, so a single
                    // record is both first and last.
                    RecordList.Add(new NdefRecord(_tnf, _type, _payload));
                    break;
                case 1:
                    // The first record loses MessageEnd but keeps MessageBegin.
                    RecordList[0].MessageEnd = false;
                    // A record added later has MessageBegin false and MessageEnd true, and carries
                    // no ID.
                    RecordList.Add(new NdefRecord(false, false, true, _tnf, _type, null, _payload));
                    break;
                default:
                    // Starts at 1 and so never touches the first record; that record already had
                    // MessageEnd cleared when the second one was added.
                    for (int i = 1; i < RecordList.Count; i++)
                    {
                        RecordList[i].MessageEnd = false;
                    }
                    RecordList.Add(new NdefRecord(false, false, true, _tnf, _type, null, _payload));
                    break;
            }
        }

        /// <summary>
        /// Adds a record to the NDEF Message
        /// 
        /// If _payload is not big enough to be contained by a single record, the bytes are divided over multiple records
        /// </summary>
        /// <param name="_tnf"></param>
        /// <param name="_type"></param>
        /// <param name="_payload"></param>
        public void AddChunkedRecord(byte _tnf, byte[] _type, byte[] _payload)
        {
            // The first record keeps its TNF and TYPE; every later record is a continuation chunk
            // with TNF 0x06 (Unchanged) and no TYPE.
            switch (RecordList.Count)
            {
                case 0:
                    RecordList.Add(new NdefRecord(_tnf, _type, _payload));
                    break;
                case 1:
                    RecordList[0].MessageEnd = false;
                    // The first chunk is marked as chunked once a second part follows.
                    RecordList[0].ChunkFlag = true;
                    // The newly added last chunk has ChunkFlag false, which marks the end of the
                    // chunked payload.
                    RecordList.Add(new NdefRecord(false, false, true, 0x06, null, null, _payload));
                    break;
                default:
                    // Every record except the newly added last one gets ChunkFlag set.
                    RecordList[0].ChunkFlag = true;
                    for (int i = 1; i < RecordList.Count; i++)
                    {
                        RecordList[i].MessageEnd = false;
                        RecordList[i].ChunkFlag = true;
                        // Continuation chunks must omit TYPE, so it is cleared together with
                        // setting TNF to 0x06.
                        RecordList[i].SetType(null);
                        RecordList[i].Tnf = 0x06;
                    }
                    RecordList.Add(new NdefRecord(false, false, true, 0x06, null, null, _payload));
                    break;
            }
        }

        /// <summary>
        /// Adds a record to the NDEF Message
        /// 
        /// When a record is added, the MessageEnd bit of the previously added record is set to false (not last)
        /// Do not change this value manually!
        /// 
        /// If the record is the first record added to the NDEF Message, the first MessageEnd bit is set to 'true', too ('last' record)
        /// </summary>
        /// <param name="_record">An NDEFRecord</param>
        public void AddRecord(NdefRecord _record)
        {
            // Unlike the byte-array overload, this one overwrites the given record's MessageBegin
            // and MessageEnd, so any flags the caller set are replaced.
            switch (RecordList.Count)
            {
                case 0:
                    _record.MessageBegin = true;
                    _record.MessageEnd = true;
                    RecordList.Add(_record);
                    break;
                case 1:
                    RecordList[0].MessageEnd = false;
                    _record.MessageBegin = false;
                    _record.MessageEnd = true;
                    RecordList.Add(_record);
                    break;
                default:
                    // Starts at 1 because the first record already had MessageEnd cleared when the
                    // second record was added.
                    for (int i = 1; i < RecordList.Count; i++)
                    {
                        RecordList[i].MessageEnd = false;
                    }
                    _record.MessageBegin =false;
                    _record.MessageEnd = true;
                    RecordList.Add(_record);
                    break;
            }
        }

        /// <summary>
        /// Returns the current Records of the NDEF Message
        /// </summary>
        /// <returns></returns>
        public NdefRecord[] GetRecords()
        {
            // Returns a new array; the record objects in it are shared, so flag changes made
            // through it affect this message.
            return RecordList.ToArray();
        }

        /// <summary>
        /// Returns the record at the given index, if existent
        /// 
        /// If the given index is out of bounds, returns null
        /// </summary>
        /// <param name="_index">Zero based index of the Record list</param>
        /// <returns>An NdefRecord if existent. Null, if _index is out of bounds.</returns>
        public NdefRecord GetRecordAt(int _index)
        {
            // An out-of-range index returns null and does not throw.
            if (_index < 0)
                return null;
            if (_index >= RecordList.Count)
                return null;

            return RecordList[_index];
        }

        /// <summary>
        /// Returns a string containing the content of this NDEF Message
        /// </summary>
        /// <returns></returns>
        public override String ToString()
        {
            string s = "";

            s += string.Format("Record count: {0}\n", RecordList.Count.ToString());

            for (int i = 0; i < RecordList.Count; i++)
            {
                s += "\n";
                s += string.Format("Record[{0}]:\n", i);
                s += RecordList[i].ToString();
            }

            return s;
        }

        /// <summary>
        /// Returns a byte array containing the byte values of this NDEF Message
        /// </summary>
        /// <returns></returns>
        public byte[] ToByteArray()
        {
            List<byte> _result = new List<byte>();

            foreach (NdefRecord r in RecordList)
            {
                _result.AddRange(r.ToByteArray());
            }

            // Uses the one-byte TLV length when the value is at most 254 bytes; 255 itself needs
            // the three-byte form because 0xFF is the marker.
            if (_result.Count < 0xFF)
            {
                _result.Insert(0, (byte)_result.Count);
            }
            else
            {
                // Inserts go at index 0, so they are written in reverse: length low byte, then
                // high byte, then the 0xFF marker, giving 0xFF, hi, lo.
                int _length = _result.Count;
                // Only 16 bits fit in the length; a value of 65536 bytes or more would be
                // truncated.
                _result.Insert(0, (byte)(_length & 0xFF));
                _result.Insert(0, (byte)((_length >> 8) & 0xFF));
                _result.Insert(0, 0xFF);
            }
            // Inserted last so the 0x03 TLV tag ends up first.
            _result.Insert(0, (byte)TLV_Block.TlvTypes.NdefMessageTLV);

            return _result.ToArray();
        }
    }
}
