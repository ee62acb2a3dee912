using System;

namespace caltatra.DevTools.DataStructures.NFC.TLV_Blocks
{
    /// <summary>
    /// The bytes of one TLV as they stand in tag memory: type, length and value.
    /// </summary>
    public class TLV_Block
    {
        /// <summary>
        /// The TLV types of the NFC Forum Type 2 tag memory.
        /// </summary>
        public enum TlvTypes : byte
        {
            NullTLV = 0x00,
            LockControlTLV = 0x01,
            MemoryControlTLV = 0x02,
            NdefMessageTLV = 0x03,
            ProprietaryTLV = 0xFD,
            TerminatorTLV = 0xFE
        }

        private Byte[] m_TlvBytes;

        /// <summary>
        /// A TLV from its complete bytes.
        /// </summary>
        public TLV_Block(Byte[] _tlvBytes)
        {
            m_TlvBytes = _tlvBytes;
        }

        /// <summary>
        /// The bytes of this TLV.
        /// </summary>
        public Byte[] ToByteArray()
        {
            return m_TlvBytes;
        }
    }
}
