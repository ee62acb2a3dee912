using System;
using System.Collections.Generic;
using caltatra.DevTools.DataStructures.NFC.TLV_Blocks;

namespace caltatra.DevTools.DataStructures.NFC
{
    /// <summary>
    /// One TLV of the tag memory. NULL and Terminator TLVs are one byte; any other TLV has a
    /// length byte, or 0xFF and a big-endian 16-bit length, before its value.
    /// </summary>
    public class NFC_TLV
    {
        private Byte[] m_TlvBytes;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="_tlvBlock">The complete TLV</param>
        public NFC_TLV(TLV_Block _tlvBlock)
        {
            m_TlvBytes = _tlvBlock.ToByteArray();
        }

        /// <summary>
        /// The type byte (see TLV_Block.TlvTypes)
        /// </summary>
        public Byte T { get { return m_TlvBytes[0]; } }

        /// <summary>
        /// Length of the TLV in bytes: type, length field and value
        /// </summary>
        public int TotalByteLength { get { return m_TlvBytes.Length; } }

        /// <summary>
        /// Is this an NDEF Message TLV?
        /// </summary>
        public bool IsNdefMessage { get { return T == (byte)TLV_Block.TlvTypes.NdefMessageTLV; } }

        /// <summary>
        /// The bytes of this TLV
        /// </summary>
        public Byte[] ToByteArray()
        {
            return m_TlvBytes;
        }

        /// <summary>
        /// Returns the complete TLVs from the front of the bytes, up to the first incomplete one or
        /// up to and including a Terminator TLV; the bytes after them are not read.
        /// </summary>
        /// <param name="_tlvBytes">Bytes of the tag memory, starting with a TLV</param>
        public static NFC_TLV[] GetTlvList(Byte[] _tlvBytes)
        {
            List<NFC_TLV> tlvList = new List<NFC_TLV>();
            List<Byte> bytes = new List<byte>(_tlvBytes);

            while (bytes.Count > 0)
            {
                int length = GetTlvTotalLength(bytes.ToArray());
                if (length > bytes.Count) break;

                NFC_TLV tlv = new NFC_TLV(new TLV_Block(bytes.GetRange(0, length).ToArray()));
                tlvList.Add(tlv);
                bytes.RemoveRange(0, length);
                if (tlv.T == (byte)TLV_Block.TlvTypes.TerminatorTLV) break;
            }
            return tlvList.ToArray();
        }

        /// <summary>
        /// Returns the total length in bytes of the TLV the bytes start with. While its length
        /// field is not complete, the length up to the end of the length field is returned.
        /// </summary>
        /// <param name="_tlvBytes">Bytes starting with a TLV (at least the type byte)</param>
        public static int GetTlvTotalLength(Byte[] _tlvBytes)
        {
            if (_tlvBytes[0] == (byte)TLV_Block.TlvTypes.NullTLV || _tlvBytes[0] == (byte)TLV_Block.TlvTypes.TerminatorTLV)
                return 1;
            if (_tlvBytes.Length < 2)
                return 2;
            if (_tlvBytes[1] != 0xFF)
                return 2 + _tlvBytes[1];
            if (_tlvBytes.Length < 4)
                return 4;
            return 4 + _tlvBytes[2] * 256 + _tlvBytes[3];
        }
    }
}
