using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using caltatra.DevTools.Converter;

namespace caltatra.DevTools.DataStructures
{
    /// <summary>
    /// Implementation of the NDEF Data Exchange Format (Record)
    /// 
    /// Specification: NDEF, NFC Data Exchange Format V 1.0
    /// </summary>
    /// <remarks>
    /// The following section describes the bit values used in this class.
    ///
    /// 
    ///  Bit value: MB ME CF SR IL   TNF[2:0] TYPE LENGTH PAYLOAD LENGTH ID LENGTH TYPE                  ID                 PAYLOAD          
    ///  Hex value:  1  1  1  1  1     010        0x0B    0x0000000E       0x04       application/vnd... 4E44454655524C      00 3A 2F 2F ...
    /// 
    /// 
    /// Bit      Description
    /// ----------------------
    /// MB       Message Begin. This is the start of a new message, must be set on the first record. Consecutive 
    ///          records are not considered to be the start of a new message. A processor should expect more than 
    ///          one record with MB set to 0 and at most one record with MB set to 1. The record with MB set to 1 is 
    ///          the first record to be processed.
    /// 
    /// ME       Message End. This is the end of a message. This must be set on the last record. A processor should 
    ///          expect more than one record with ME set to 0 and at most one record with ME set to 1. The record with 
    ///          ME set to 1 is the last to be processed.
    /// 
    /// CF       Chunk Flag. A record with the CF flag set is the first record of a chunked payload. This means that 
    ///          the payload is split into multiple parts and recorded in multiple NDEF records. A receiving
    ///          application must read all records until it reads a record where CF flag is not set. The payload is
    ///          then the concatenation of all appropriate records' payloads (first record to last). ID and TYPE may
    ///          only be present on the first record of a chunk. An application creating a chunked record should
    ///          never create a record of length 0 as first record of a chunked record.
    /// 
    /// SR       Short Record. Payload size is represented by a single byte which means that the payload can have a
    ///          size in the range 0 - 255. If this flag is set the payload length will be represented by a single byte,
    ///          if it is not set the payload length is represented by four bytes.
    /// 
    /// IL       ID Length present. If this flag is set then the ID length field is present, if not set there is no
    ///          ID Length field and the ID for this record is not to be included.
    /// 
    /// TNF      Type Name Format. This is a 3-bit field which specifies how to interpret the TYPE field. The allowed
    ///          values are:
    /// 
    ///          0x00     Empty. If this value is used then the record must be empty, i.e. it does not have any fields
    ///                   except the header described in 2.2. Type Length, ID Length and Payload length must all be
    ///                   0. This record can be used where there is no type, payload or ID and hence all associated
    ///                   fields can be omitted.
    /// 
    ///          0x01     NFC Forum well-known type [NFC RTD]. This record is used to indicate that the type field
    ///                   contains a RTD. Using TNF 0x01 provides the opportunity to use single and double byte long
    ///                   RTD types with a minimum of overhead. All RTDs defined by the NFC Forum must only be
    ///                   distinguished by the value of the relevant RTD type field. For extensions to the NFC Forum
    ///                   RTD types including local and private use RTDs also use TNF 0x01. An example of a Well Known
    ///                   type is “Sp” (to be read as type Sp), “Sp” represents a smart poster.
    /// 
    ///          0x02     Media-Type as defined in RFC 2046 [RFC 2046]. Here the TYPE should be in the form:
    ///                   “top-level type name” “/” “subtype name”. An example is “text/html”.
    /// 
    ///          0x03     Absolute URI as defined in RFC 3986 [RFC 3986]. This means that there will not be an NDEF
    ///                   record embedded inside the record. You then apply the URI scheme to search for the record
    ///                   (e.g. fetching data from a website or from a device on your local network). This can be
    ///                   indicated by tag memory locking or be a recorded URI/IRI as part of the message.
    /// 
    ///          0x04     External Type. This is a method of recording data which is directly related to the current
    ///                   application rather than as a reference to an external application. This is done by
    ///                   substituting the URN as defined in RFC 2141. The top level protocol is assumed to be “NFC”
    ///                   which means that after the top level protocol no top level definition or "NID" is required.
    ///                   The rest of the URN is to be in the form "xyz:foo" where the xyz represents the unique Domain
    ///                   Identifier of the organization defining such a reference and foo represents the specific
    ///                   service or record name.
    /// 
    ///          0x05     Unknown. This value is used for data where the type is unknown. The type is to be omitted.
    /// 
    ///          0x06     Unchanged. This value is used in middle or terminating chunks of chunked payloads. The type
    ///                   is to be omitted.
    /// 
    ///          0x07     Reserved for future use.
    /// 
    /// TYPE LENGTH       Gives the length of the TYPE field. For instance, Sp has TYPE Length 02.
    /// 
    /// PAYLOAD LENGTH    The length of the payload in bytes. If the SR flag is set this must have a value in the range
    ///                   0 - 255. If it’s not set then it is a 4 byte quantity and is in the range 0 - 2^32. Zero size
    ///                   payloads are allowed.
    /// 
    /// ID LENGTH         If the IL flag is set this represents the length of the ID field in bytes. If IL is zero then
    ///                   the ID field is omitted and all messages with that record are assumed to apply.
    /// 
    /// TYPE              This is a string which consists of US-ASCII characters whose interpretation depends on the TNF
    ///                   field. When the TNF is 0x00 this field should be omitted, when it is 0x01 the TYPE field
    ///                   represents the RTD. If TNF is 0x02 this is one of the supported Media-Type strings, for TNF
    ///                   0x03 the type is an absolute URI, for TNF 0x04 type is an applicable URN as defined by
    ///                   RFC2141, in the case of TNF 0x05 and 0x06 the Type field is omitted.
    /// 
    /// ID                This is an identifier if present. IDs are not required unless there is a need to
    ///                   differentiate a particular record from other records.
    /// 
    /// PAYLOAD           The payload is one or more bytes whose interpretation depends upon the TYPE.
    /// </remarks>
    public class NdefRecord
    {
        #region Initialized by NdefRecord object
        /// <summary>
        /// The header holds all lengths and flags; the Set methods keep them in step with the byte
        /// arrays below.
        /// </summary>
        private NdefRecordHeader Header;
        /// <summary>
        /// These fields are public, and assigning them directly does not update the header lengths,
        /// which SetType, SetId and SetPayload do.
        /// </summary>
        public byte[] TypeBytes;
        public byte[] IdBytes;
        public byte[] PayloadBytes;
        #endregion

        #region NdefRecordHeader accessor properties
        /// <summary>
        /// Is this record the first in the NDEF Message?
        /// </summary>
        public bool MessageBegin
        {
            get { return Header.MessageBegin; }
            set { Header.MessageBegin = value; }
        }
        /// <summary>
        /// Is this record the last in the NDEF Message?
        /// </summary>
        public bool MessageEnd
        {
            get { return Header.MessageEnd; }
            set { Header.MessageEnd = value; }
        }
        /// <summary>
        /// Is this a record in a chunked record payload?
        /// </summary>
        public bool ChunkFlag
        {
            get { return Header.ChunkFlag; }
            set { Header.ChunkFlag = value; }
        }
        /// <summary>
        /// Is the payload of this NDEF Record in the range 0-255 (byte address space)?
        /// </summary>
        public bool ShortRecord
        {
            get { return Header.ShortRecord; }
            // This writes ShortRecord directly; a later PayloadLength or SetPayload call
            // recomputes it.
            set { Header.ShortRecord = value; }
        }
        /// <summary>
        /// Type Name Format of this NDEF Record
        /// 
        /// Specifies how to interpret the record's TYPE field
        /// </summary>
        public byte Tnf
        {
            get { return Header.Tnf; }
            set { Header.Tnf = value; }
        }
        /// <summary>
        /// Length of the TYPE field of this NDEF Record
        /// </summary>
        public byte TypeLength
        {
            get { return Header.TypeLength; }
            // Changing a length here does not resize the matching byte array, so ToByteArray can
            // write a header that disagrees with its data.
            set { Header.TypeLength = value; }
        }
        /// <summary>
        /// Length of the PAYLOAD field of this NDEF Record
        /// </summary>
        public uint PayloadLength
        {
            get { return Header.PayloadLength; }
            set { Header.PayloadLength = value; }
        }
        /// <summary>
        /// Length of the ID field of this NDEF Record
        /// </summary>
        public byte IdLength
        {
            get { return Header.IdLength; }
            set { Header.IdLength = value; }
        }
        /// <summary>
        /// Total length of this NDEF Record in bytes
        /// </summary>
        public uint TotalByteLength
        {
            get { return Header.TotalByteLength; }
        }
        #endregion

        /// <summary>
        /// NDEF Record constructor.
        /// 
        /// This constructor is used with an empty NDEF Record.
        /// </summary>
        public NdefRecord()
        {
            // The Set calls with null leave every length at 0 and every byte array null.
            Header = new NdefRecordHeader();
            SetType(null);
            SetPayload(null);
            SetId(null);
        }

        /// <summary>
        /// NDEF Record Constructor
        /// </summary>
        /// <param name="_begin"></param>
        /// <param name="_chunk"></param>
        /// <param name="_end"></param>
        /// <param name="_tnf"></param>
        /// <param name="_type">TYPE field of the NDEF Record, this is the actual 'type' of the NDEF Record</param>
        /// <param name="_id"></param>
        /// <param name="_payload"></param>
        public NdefRecord(bool _begin, bool _chunk, bool _end, byte _tnf, byte[] _type, byte[] _id, byte[] _payload)
        {
            // The header computes lengths from the arrays, and the Set calls then compute them
            // again from the same arrays, so both agree.
            Header = new NdefRecordHeader(_begin, _chunk, _end, _tnf, _type, _id, _payload);
            SetType(_type);
            SetPayload(_payload);
            SetId(_id);
        }

        /// <summary>
        /// Constructor to initialize the NDEF Record with given header data
        /// </summary>
        /// <param name="_tnf"></param>
        /// <param name="_type">TYPE field of the NDEF Record, this is the actual 'type' of the NDEF Record</param>
        /// <param name="_id"></param>
        /// <param name="_payload"></param>
        public NdefRecord(byte _tnf, byte[] _type, byte[] _id, byte[] _payload) 
            : this(true, false, true, _tnf, _type, _id, _payload) { }

        /// <summary>
        /// Constructor to initialize the NDEF Record with given header data
        /// </summary>
        /// <param name="_tnf"></param>
        /// <param name="_type">TYPE field of the NDEF Record, this is the actual 'type' of the NDEF Record</param>
        /// <param name="_payload"></param>
        public NdefRecord(byte _tnf, byte[] _type, byte[] _payload) 
            : this(true, false, true, _tnf, _type, null, _payload) { }

        /// <summary>
        /// Constructor for a complete Record that is initialized with the values from the given byte array.
        /// </summary>
        /// <param name="_recordBytes">An array of bytes representing an NDEF Record. Must contain the complete record.</param>
        public NdefRecord(byte[] _recordBytes)
        {
            // Three bytes is the minimum: flags, type length and a one-byte payload length.
            if (_recordBytes.Length < 3)
                throw new ArgumentOutOfRangeException("Not enough bytes to create an NDEFRecord");

            Header = new NdefRecordHeader(_recordBytes);

            // TotalByteLength comes from the parsed header, so a truncated record is rejected
            // before any field is sliced.
            if (_recordBytes.Length < Header.TotalByteLength)
                throw new ArgumentOutOfRangeException("Not enough bytes to create an NDEFRecord. " +
                    string.Format("Received: {0}, Expected: {1}", _recordBytes.Length, Header.TotalByteLength));

            List<byte> by = new List<byte>();

            by.AddRange(_recordBytes);

            by.RemoveRange(0, (int)Header.HeadByteLength);
            TypeBytes = by.GetRange(0, Header.TypeLength).ToArray();
            by.RemoveRange(0, Header.TypeLength);
            IdBytes = by.GetRange(0, Header.IdLength).ToArray();
            by.RemoveRange(0, Header.IdLength);

            // A List<byte> cannot hold more than int.MaxValue items, so a length above that cannot
            // come from a real input and the GetRange calls in this branch would throw.
            if (Header.PayloadLength > int.MaxValue)
            {
                List<byte> tmp = new List<byte>();

                tmp.AddRange((by.GetRange(0, int.MaxValue).ToArray()));
                by.RemoveRange(0, int.MaxValue);

                int rem = (int)(Header.PayloadLength - tmp.Count);

                tmp.AddRange(by.GetRange(0, rem).ToArray());
                by.RemoveRange(0, rem);
            }
            else
            {
                // Trailing bytes after this record are ignored; GetRecords passes in exactly one
                // record's bytes.
                PayloadBytes = by.GetRange(0, (int)Header.PayloadLength).ToArray();
                by.RemoveRange(0, (int)Header.PayloadLength);
            }

            // TNF rules are checked only after the fields are read, so an invalid record throws
            // here even though its fields were parsed.
            switch (Header.Tnf)
            {
                case 0x00:
                    if (Header.TypeLength != 0 || Header.IdLength != 0 || Header.PayloadLength != 0)
                        throw new ArgumentException("If TNF = Empty, NDEFRecord should be empty too!");
                    break;
                case 0x05:
                    if (Header.TypeLength != 0)
                        throw new ArgumentException("If TNF = Unknown, Type must be omited");
                    break;
                case 0x06:
                    if (Header.TypeLength != 0)
                        throw new ArgumentException("If TNF = Unchanged, Type must be omited");
                    break;
                case 0x07:
                    // A reserved TNF of 7 always rejects the record.
                    throw new ArgumentException("TNF must not be 0x07");
            }
        }

        /// <summary>
        /// Sets the byte array that contains the TYPE value
        /// </summary>
        /// <param name="_typeBytes"></param>
        public void SetType(byte[] _typeBytes)
        {
            // The header stores type and ID lengths as single bytes, so arrays longer than 255
            // bytes wrap, e.g. 256 becomes 0.
            if (_typeBytes != null)
                Header.TypeLength = (byte)_typeBytes.Length;
            else
                Header.TypeLength = 0;

            TypeBytes = _typeBytes;
        }
        /// <summary>
        /// Sets the byte array that represent the ID field
        /// </summary>
        /// <param name="_idBytes"></param>
        public void SetId(byte[] _idBytes)
        {
            if (_idBytes != null)
                Header.IdLength = (byte)_idBytes.Length;
            else
                Header.IdLength = 0;

            IdBytes = _idBytes;
        }
        /// <summary>
        /// Sets the byte array that represents the PAYLOAD field
        /// </summary>
        /// <param name="_payloadBytes"></param>
        public void SetPayload(byte[] _payloadBytes)
        {
            // This also sets ShortRecord from the length, through the header's setter.
            if (_payloadBytes != null)
                Header.PayloadLength = (uint)_payloadBytes.Length;
            else
                Header.PayloadLength = 0;

            PayloadBytes = _payloadBytes;
        }

        /// <summary>
        /// Tries to return the type bytes as ASCII string
        /// 
        /// If the attempt fails, returns an empty string
        /// </summary>
        /// <returns></returns>
        public string GetTypeString()
        {
            if (TypeBytes != null)
            {
                try
                {
                    // A failed conversion returns "" instead of throwing.
                    return ASCII.FromByteArray(TypeBytes);
                }
                catch
                {
                    ; // If this fails, type should not be interpreted as string
                }
            }

            return "";
        }

        /// <summary>
        /// Returns a string that describes the content of the record payload.
        /// 
        /// This is just a draft -> not all types are supported!
        /// </summary>
        /// <returns></returns>
        public string GetPayloadString()
        {
            // Unsupported TNFs and types return an empty string; a null payload (absolute URI,
            // empty record) is read as an empty one.
            string s = "";

            List<byte> by = new List<byte>();

            if (PayloadBytes != null)
                by.AddRange(PayloadBytes);

            switch (Header.Tnf)
            {
                case 0x01:

                    switch (ASCII.FromByteArray(TypeBytes))
                    {
                        case "T":
                            {
                                // The text status byte: bit 7 selects UTF-16 when set and UTF-8
                                // when clear; the low 6 bits give the language code length.
                                // UTF-16 is big-endian unless a byte-order mark says otherwise.
                                byte _status = by[0];
                                by.RemoveAt(0);

                                by.RemoveRange(0, _status & 0b00111111);

                                if ((_status & 0b10000000) == 0)
                                    s = Encoding.UTF8.GetString(by.ToArray(), 0, by.Count);
                                else
                                    s = new System.IO.StreamReader(new System.IO.MemoryStream(by.ToArray()), Encoding.BigEndianUnicode, true).ReadToEnd();
                                break;
                            }
                        case "U":
                            // The first payload byte is a URI identifier code, which is expanded
                            // to its prefix string.
                            s = NDEF.GetWktUriPrepending(by[0]);
                            by.RemoveAt(0);
                            s += ASCII.FromByteArray(by.ToArray());
                            break;
                        case "Gc":
                        case "Sig":
                        case "Sp":
                        default:
                            break;
                    }
                    break;
                case 0x02:
                    switch (ASCII.FromByteArray(TypeBytes))
                    {
                        case "text/plain":
                        case "text/plain; charset=us-ascii":
                            // Matching is exact, so different case or spacing in the MIME string
                            // falls through to the default and returns "".
                            s = ASCII.FromByteArray(by.ToArray());
                            break;
                        case "text/plain; charset=iso-8859-1":
                            // Encodings are looked up by name at runtime; an unsupported name
                            // throws.
                            s = Encoding.GetEncoding("ISO-8859-1").GetString(by.ToArray(), 0, by.Count);
                            break;
                        case "text/plain; charset=iso-8859-2":
                            s = Encoding.GetEncoding("ISO-8859-2").GetString(by.ToArray(), 0, by.Count);
                            break;
                        case "text/plain; charset=iso-8859-3":
                            s = Encoding.GetEncoding("ISO-8859-3").GetString(by.ToArray(), 0, by.Count);
                            break;
                        case "text/plain; charset=iso-8859-4":
                            s = Encoding.GetEncoding("ISO-8859-4").GetString(by.ToArray(), 0, by.Count);
                            break;
                        case "text/plain; charset=iso-8859-5":
                            s = Encoding.GetEncoding("ISO-8859-5").GetString(by.ToArray(), 0, by.Count);
                            break;
                        case "text/plain; charset=iso-8859-6":
                            s = Encoding.GetEncoding("ISO-8859-6").GetString(by.ToArray(), 0, by.Count);
                            break;
                        case "text/plain; charset=iso-8859-7":
                            s = Encoding.GetEncoding("ISO-8859-7").GetString(by.ToArray(), 0, by.Count);
                            break;
                        case "text/plain; charset=iso-8859-8":
                            s = Encoding.GetEncoding("ISO-8859-8").GetString(by.ToArray(), 0, by.Count);
                            break;
                        case "text/plain; charset=iso-8859-9":
                            s = Encoding.GetEncoding("ISO-8859-9").GetString(by.ToArray(), 0, by.Count);
                            break;
                        default:
                            break;
                    }
                    break;
                case 0x03:
                    s = "";
                    break;
                case 0x04:
                    // External-type payloads are shown as ASCII, whatever they actually contain.
                    s = ASCII.FromByteArray(by.ToArray());
                    break;

            }

            return s;
        }

        /// <summary>
        /// This keeps the default object text, so NdefMessage.ToString shows only the type name for
        /// each record.
        /// </summary>
        public override string ToString()
        {
            return base.ToString();
        }

        /// <summary>
        /// Returns a byte array representing this NDEF Record
        /// 
        /// Order of elements is dependant on the specifications 
        /// (like described for the NdefRecordHeader class)
        /// </summary>
        /// <returns></returns>
        public byte[] ToByteArray()
        {
            List<byte> result = new List<byte>();

            result.AddRange(Header.ToByteArray());

            if (TypeBytes != null)
                result.AddRange(TypeBytes);

            // The ID is written only when the header reports a nonzero length, matching the IL bit
            // written in the header.
            if (Header.IdLength > 0)
                result.AddRange(IdBytes);

            if (PayloadBytes != null)
                result.AddRange(PayloadBytes);

            return result.ToArray();
        }

        /// <summary>
        /// Returns the total byte length of an NDEF Record in a given data stream.
        /// 
        /// This value can be used to extract a given number of NdefRecords from an NDEF Message Data range.
        /// 
        /// An exception is thrown, if the number of data bytes was not sufficient for the record header.
        /// </summary>
        /// <param name="_recordBytes">Array of bytes, starting with an NDEF Record TNF bit</param>
        /// <returns>Record length in bytes</returns>
        public static uint GetRecordLength(byte[] _recordBytes)
        {
            // Only the header is parsed, so the input can be longer than one record.
            return (new NdefRecordHeader(_recordBytes).TotalByteLength);
        }

        /// <summary>
        /// Returns an array of NDEF Records within the given data range.
        /// 
        /// This can be used to extract the NDEF Records out of an NDEF Message
        /// </summary>
        /// <param name="_ndefMessageDataBytes"></param>
        /// <returns></returns>
        public static NdefRecord[] GetRecords(byte[] _ndefMessageDataBytes)
        {
            List<NdefRecord> _result = new List<NdefRecord>();

            List<byte> _messageArray = new List<byte>();

            _messageArray.AddRange(_ndefMessageDataBytes);

            uint _recordLength = 0;

            // Records are taken one after another from the front of the list until the bytes run
            // out; a bad record throws to the caller.
            while (_messageArray.Count > 0)
            {
                // Throws if the remaining bytes are too short for a header.
                _recordLength = GetRecordLength(_messageArray.ToArray());

                // Throws if the bytes end partway through a record, or if the record breaks a
                // TNF rule.
                _result.Add(new NdefRecord(_messageArray.GetRange(0, (int)_recordLength).ToArray()));
                _messageArray.RemoveRange(0, (int)_recordLength);
            }

            return _result.ToArray();
        }

        /// <summary>
        /// Returns an NDEF Record, that is constructed to represent an external type.
        /// </summary>
        /// <param name="_domain">Organization's domain (i.e: caltatra.com)</param>
        /// <param name="_type">Organization's type definition (i.e: TagConfig)</param>
        /// <param name="_data">Data to provide with this record</param>
        /// <returns>NDEF Record with external type</returns>
        public static NdefRecord GetExternalTypeRecord(string _domain, string _type, byte[] _data)
        {
            // Builds the external type name as "domain:type", e.g. "example.com" and "cfg" give
            // "example.com:cfg".
            return GetExternalTypeRecord(_domain + ":" + _type, _data);
        }
        /// <summary>
        /// Returns an NDEF Record, that is constructed to represent an external type.
        /// </summary>
        /// <param name="_type">Organization's external type definition (i.e: caltatra.com:TagConfig)</param>
        /// <param name="_data">Data to provide with this record type</param>
        /// <returns>NDEF Record with external type</returns>
        public static NdefRecord GetExternalTypeRecord(string _type, byte[] _data)
        {
            return new NdefRecord(0x04, ASCII.ToByteArray(_type), _data);
        }
        /// <summary>
        /// Returns an NDEF Record, that is constructed to represent a MIME type.
        /// </summary>
        /// <param name="_mimeType">MIME type</param>
        /// <param name="_data">Data with the given MIME type</param>
        /// <returns>NDEF Record with MIME type</returns>
        public static NdefRecord GetMimeTypeRecord(string _mimeType, byte[] _data)
        {
            return new NdefRecord(0x02, ASCII.ToByteArray(_mimeType), _data);
        }
        /// <summary>
        /// Returns an NDEF Record, that represents an absolute URI.
        /// </summary>
        /// <param name="_uriString">URI String</param>
        /// <returns>NDEF Record with URI type</returns>
        public static NdefRecord GetAbsoluteUriRecord(string _uriString)
        {
            // The URI goes in the TYPE field with no payload, which is how an absolute-URI record
            // is formed.
            return new NdefRecord(0x03, ASCII.ToByteArray(_uriString), null);
        }
        /// <summary>
        /// Returns an NDEF Record, that represents a Well Known Type URI.
        /// 
        /// Uses an Identifier Code to allow compression
        /// </summary>
        /// <param name="_uriString"></param>
        /// <returns></returns>
        public static NdefRecord GetWktUriRecord(string _uriString)
        {
            List<byte> _payload = new List<byte>();
            // The identifier code stands for a known URI prefix; the prefix is then removed so
            // only the rest of the URI is stored.
            _payload.Add(NDEF.GetWktUriIdCode(_uriString));
            // This relies on the prefix returned for the code actually starting the given string,
            // because only its length is used to cut it off.
            _payload.AddRange(ASCII.ToByteArray(_uriString.Substring(NDEF.GetWktUriPrepending(_payload[0]).Length)));
            // The type byte 0x55 is ASCII "U", the well-known URI type.
            return new NdefRecord(0x01, new byte[] { 0x55 }, _payload.ToArray());
        }

        /// <summary>
        /// Returns an NDEF Record, that represents a Well Known Type Text.
        /// </summary>
        /// <param name="_langCode">ISO/IANA language code for the type text</param>
        /// <param name="_text">String containing the text to be represented</param>
        /// <returns></returns>
        public static NdefRecord GetWktTextRecord(string _langCode, string _text)
        {
            // Only 6 bits of the status byte hold the language code length, so the maximum is 63.
            if (_langCode.Length > 63)
                throw new ArgumentException("Language code is too long!");

            List<byte> _payload = new List<byte>();
            // Bit 7 stays clear, which marks the text as UTF-8 and matches the encoding used
            // below.
            _payload.Add(0x00);
            _payload[0] |= (byte)(_langCode.Length & 0b00111111);
            _payload.AddRange(ASCII.ToByteArray(_langCode));
            _payload.AddRange(Encoding.UTF8.GetBytes(_text));

            // The type byte 0x54 is ASCII "T", the well-known Text type.
            return new NdefRecord(0x01, new byte[] { 0x54 }, _payload.ToArray());
        }
    }
}
