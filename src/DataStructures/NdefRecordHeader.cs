using System;
using System.Collections.Generic;
using System.Linq;

namespace caltatra.DevTools.DataStructures
{
    /// <summary>
    /// Implementation of the NDEF Data Exchange Format Record Header
    /// 
    /// This class is required to create or read NDEF Records
    /// Please reference NdefRecord for details.
    /// 
    /// Specification: NDEF, NFC Data Exchange Format V 1.0
    /// </summary>
    class NdefRecordHeader
    {
        #region Public Fields
        /// <summary>
        /// These flags map directly to the top five bits of the first header byte, from MB down to
        /// IL.
        /// </summary>
        public bool MessageBegin;
        public bool MessageEnd;
        public bool ChunkFlag;
        public bool ShortRecord;
        public bool IdLengthPresent;

        /// <summary>
        /// Tnf occupies only the lowest 3 bits of the first header byte, so values above 7 would
        /// corrupt the flag bits when written.
        /// </summary>
        public byte Tnf;
        public byte TypeLength;

        /// <summary>
        /// Setting PayloadLength always updates ShortRecord, so anything written to ShortRecord
        /// earlier is replaced.
        /// </summary>
        private uint m_PayloadLength;
        /// <summary>
        /// Length of the NDEF Record Payload in Bytes
        /// 
        /// If set to 255 or less, ShortRecord will be true else false
        /// </summary>
        public uint PayloadLength 
        {
            get { return m_PayloadLength; }
            set
            {
                m_PayloadLength = value;
                // A payload of up to 255 bytes fits the single-byte short form.
                if (m_PayloadLength > 0xFF)
                {
                    ShortRecord = false;
                }
                else
                {
                    ShortRecord = true;
                }
            }
        }
        /// <summary>
        /// When IdLengthPresent is false the getter returns 0, whatever is stored here.
        /// </summary>
        private byte m_IdLength;
        /// <summary>
        /// Length of the ID field in bytes
        /// 
        /// If set to 0 or less, IdLengthPresent is false else true
        /// </summary>
        public byte IdLength
        {
            get
            {
                if (IdLengthPresent)
                    return m_IdLength;
                else
                    return 0;
            }
            set
            {
                // Since a byte is never negative, this branch is taken only for 0.
                if (value <= 0)
                {
                    IdLengthPresent = false;
                    m_IdLength = 0;
                }
                else 
                { 
                    IdLengthPresent = true;
                    m_IdLength = value;
                }
            }
        }
        /// <summary>
        /// Length of the entire record as bytes
        /// </summary>
        public uint TotalByteLength
        {
            get
            {
                // Header, type, ID and payload lengths, e.g. a short header with IL set (4) + type
                // 1 + ID 2 + payload 10 = 17.
                return HeadByteLength + TypeLength + IdLength + PayloadLength;
            }
        }
        /// <summary>
        /// Length of the record header in bytes
        /// </summary>
        public uint HeadByteLength
        {
            get
            {
                /* MessageBegin, MessageEnd, ChunkFlag, ShortRecord, IdLengthPresent, TNF */
                uint result = 2;

                // The payload length takes 1 byte when ShortRecord is set and 4 bytes otherwise.
                if (ShortRecord)
                {
                    result += 1;
                }
                else
                {
                    result += 4;
                }

                // The ID length byte is present only when IL is set.
                if (IdLengthPresent)
                    result += 1;

                return result;
            }
        }
        #endregion

        /// <summary>
        /// Constructor for empty record header
        /// </summary>
        public NdefRecordHeader()
        {
            MessageBegin = true;
            MessageEnd = true;
            ChunkFlag = false;
            ShortRecord = true;
            Tnf = 0x00;
            TypeLength = 0;
            // Goes through the setter, which also clears IdLengthPresent.
            IdLength = 0;
            // Goes through the setter, which sets ShortRecord to true again.
            PayloadLength = 0;
        }

        /// <summary>
        /// Constructor for a complete NdefRecordHeader
        /// </summary>
        /// <param name="_begin">Is it the first record of the NDEF Message? Record Entry indicator.</param>
        /// <param name="_chunk"></param>
        /// <param name="_end">Is it the last record of the NDEF Message? NDEF Message termination indicator.</param>
        /// <param name="_tnf">Value used to further identify the record</param>
        /// <param name="_type">Byte array that contains the type field of the NDEF record</param>
        /// <param name="_id">Byte array that contains the ID field of the NDEF record</param>
        /// <param name="_payload">Byte array which contains the payload of the NDEF record</param>
        public NdefRecordHeader(bool _begin, bool _chunk, bool _end, byte _tnf, byte[] _type, byte[] _id, byte[] _payload)
        {
            // Record Header Bits
            MessageBegin = _begin;
            MessageEnd = _end;
            ChunkFlag = _chunk;

            // ShortRecord is derived here and derived again by the PayloadLength setter below, so
            // both always agree.
            if (_payload != null)
            {
                if (_payload.Length > 0xFF)
                {
                    ShortRecord = false;
                }
                else
                {
                    ShortRecord = true;
                }
            }
            else
            {
                ShortRecord = true;
            }

            Tnf = _tnf;

            // Lengths
            if (_type != null)
                TypeLength = (byte)_type.Length;
            else
                TypeLength = 0;
            // The length is cast to a byte, so IDs longer than 255 bytes wrap; the type length
            // above is cast the same way.
            if (_id != null)
                IdLength = (byte)_id.Length;
            else
                IdLength = 0;
            if (_payload != null)
                PayloadLength = (uint)_payload.Length;
            else
                PayloadLength = 0;
        }

        /// <summary>
        /// Constructor for a complete NdefRecordHeader
        /// </summary>
        /// <param name="_tnf">Value used to further identify the record</param>
        /// <param name="_type">Byte array that contains the type field of the NDEF record</param>
        /// <param name="_id">Byte array that contains the ID field of the NDEF record</param>
        /// <param name="_payload">Byte array which contains the payload of the NDEF record</param>
        public NdefRecordHeader(byte _tnf, byte[] _type, byte[] _id, byte[] _payload) 
            : this(true,false,true,_tnf,_type, _id, _payload){}

        /// <summary>
        /// Constructor for a complete NdefRecordHeader
        /// </summary>
        /// <param name="_tnf">Value used to further identify the record</param>
        /// <param name="_type">Byte array that contains the type field of the NDEF record</param>
        /// <param name="_payload">Byte array which contains the payload of the NDEF record</param>
        public NdefRecordHeader(byte _tnf, byte[] _type, byte[] _payload)
            : this(true, false, true, _tnf, _type, null, _payload) { }

        /// <summary>
        /// Constructor for NdefRecordHeader with byte initialization
        /// 
        /// Use this constructor with an array of bytes, e.g. from NDEF Tag memory.
        /// </summary>
        /// <param name="_recordBytes">An array of bytes representing an NDEF Record. Must contain at least the complete header.</param>
        public NdefRecordHeader(byte[] _recordBytes)
        {
            // Evaluate Header-Bytes
            if (_recordBytes.Length < 3)
                throw new ArgumentOutOfRangeException("Not enough bytes to create an NDEFRecord");

            // Record Header Bits
            MessageBegin = ((_recordBytes[0] & 0b10000000) == 0) ? false : true;
            // Bit layout of the first byte: MB 0x80, ME 0x40, CF 0x20, SR 0x10, IL 0x08, TNF in
            // the low 3 bits.
            MessageEnd = ((_recordBytes[0] & 0b01000000) == 0) ? false : true;
            ChunkFlag = ((_recordBytes[0] & 0b00100000) == 0) ? false : true;
            ShortRecord = ((_recordBytes[0] & 0b00010000) == 0) ? false : true;
            IdLengthPresent = ((_recordBytes[0] & 0b00001000) == 0) ? false : true;
            Tnf = (byte)(_recordBytes[0] & 0b00000111);


            // A long record needs 6 bytes: the flags byte, the type length and a 4-byte payload
            // length.
            if (!ShortRecord)
            {
                if (_recordBytes.Length < 6)
                    throw new ArgumentOutOfRangeException("Not enough bytes to create an NDEFRecord (Long Record)");
            }
            // Lengths
            TypeLength = _recordBytes[1];
            // The length is stored past the PayloadLength setter, which would derive ShortRecord
            // again from the value; a long-form header carrying a length of 255 or less stays long.
            if (ShortRecord)
                m_PayloadLength = _recordBytes[2];
            else
                m_PayloadLength = _recordBytes[2] * 16777216u +
                                  _recordBytes[3] * 65536u +
                                  _recordBytes[4] * 256u +
                                  _recordBytes[5];

            // idLengthIndex is the index of the ID length byte, which comes right after the payload
            // length field.
            int idLengthIndex;

            if (ShortRecord)
                idLengthIndex = 3;
            else
                idLengthIndex = 6;

            // When IL is set, the ID length byte at idLengthIndex is read without a bounds check; a
            // 3-byte input then throws IndexOutOfRangeException.
            if (IdLengthPresent)
            {
                // Stored past the IdLength setter, which would clear IdLengthPresent for a value of
                // 0 and so leave the ID length byte that is present out of HeadByteLength.
                m_IdLength = _recordBytes[idLengthIndex];
            }
        }

        /// <summary>
        /// Returns a byte array representing this record header.
        /// 
        /// Order corresponds to the 'real' order of the instance values.
        /// 
        ///     MessageBegin,
        ///     MessageEnd,
        ///     ChunkFlag,
        ///     ShortRecord,
        ///     IdLengthPresent,
        ///     TNF,
        ///     TypeLength,
        ///     PayloadLength,
        ///     IdLength
        /// </summary>
        /// <returns>Array of byte values</returns>
        public byte[] ToByteArray()
        {
            // The output layout must mirror what the byte-array constructor reads, because
            // GetRecords parses records back using that constructor.
            List<byte> result = new List<byte>();

            /* MSB is first bit, LSB is last bit, order as in specification */
            /* MB, ME, CF, SR, IL, TNF */
            result.Add(0);

            if (MessageBegin)
            {
                result[0] |= 0b10000000;
            }
            if (MessageEnd)
            {
                result[0] |= 0b01000000;
            }
            if (ChunkFlag)
            {
                result[0] |= 0b00100000;
            }
            if (ShortRecord)
            {
                result[0] |= 0b00010000;
            }
            if (IdLengthPresent)
            {
                result[0] |= 0b00001000;
            }
            // Tnf is ORed in without masking, so it must stay within 0 to 7.
            result[0] |= Tnf;

            /* TYPE LENGTH */
            result.Add(TypeLength);

            /* PAYLOAD LENGTH */
            if (ShortRecord)
            {
                // In short form only the low byte is written; if ShortRecord was set by hand while
                // the payload is larger, the length is truncated.
                result.Add((byte)(PayloadLength & 0x000000FF));
            }
            else
            {
                result.Add((byte)((PayloadLength & 0xFF000000) >> 24));
                result.Add((byte)((PayloadLength & 0x00FF0000) >> 16));
                result.Add((byte)((PayloadLength & 0x0000FF00) >> 8));
                result.Add((byte)(PayloadLength & 0x000000FF));
            }

            /* ID LENGTH */
            if (IdLengthPresent)
            {
                // The ID length is written only when IL is set; the ID bytes themselves are
                // written by NdefRecord.
                result.Add(IdLength);
            }

            return result.ToArray();
        }
    }
}
