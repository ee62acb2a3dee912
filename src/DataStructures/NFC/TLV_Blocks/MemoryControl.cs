/*
 * Reads and writes a 5-byte Memory Control TLV: type byte, length 3, then the Position, Size and
 * PartialPageControl bytes. The constructor checks type and length, the properties decode the
 * nibbles, GetByteAddr turns them into a byte address, and ToByteArray rebuilds the same 5 bytes.
 */
using System;

namespace caltatra.DevTools.DataStructures.NFC.TLV_Blocks
{
    public class MemoryControl
    {
        //As specified in NFC Forum
        private Byte Position;
        private Byte Size;
        private Byte PartialPageControl;

        public int PageAddress { get { return ((Position & 0xF0) >> 4); } }
        public int ByteOffset { get { return (Position & 0x0F); } }
        /// <summary>
        /// A Size of 0 stands for 256 bytes.
        /// </summary>
        public int NumberOfBytes
        {
            get
            {
                if (Size == 0) return 256;
                else return Size;
            }
        }
        /// <summary>
        /// Only the low nibble of PartialPageControl is decoded; its high nibble is kept solely for
        /// ToByteArray.
        /// </summary>
        public int BytesPerPage { get { return (PartialPageControl & 0x0F); } }

        public MemoryControl(Byte[] _memControlTlvBytes)
        {
            // Exactly 5 bytes are accepted, so a longer array is rejected as well.
            if (_memControlTlvBytes.Length != 5)
            {
                throw new ArgumentException("Not enough bytes to contain a Memory Control TLV");
            }
            if (_memControlTlvBytes[0] != (byte)TLV_Block.TlvTypes.MemoryControlTLV)
            {
                throw new ArgumentException("Bytes do not represent a Memory Control TLV");
            }
            if (_memControlTlvBytes[1] != 3)
            {
                throw new ArgumentException("Bytes do not represent a Memory Control TLV (Wrong L value)");
            }

            Position = _memControlTlvBytes[2];
            Size = _memControlTlvBytes[3];
            PartialPageControl = _memControlTlvBytes[4];
        }

        public int GetByteAddr()
        {
            // Example: Position 0x21 and PartialPageControl 0x03 give page 2 × 2^3 + offset 1 =
            // byte 17.
            return (int)(PageAddress * Math.Pow(2, BytesPerPage) + ByteOffset);
        }

        public Byte[] ToByteArray()
        {
            Byte[] retBytes = new byte[5];
            retBytes[0] = (byte)TLV_Block.TlvTypes.MemoryControlTLV;
            retBytes[1] = 0x03;

            retBytes[2] = Position;
            retBytes[3] = Size;
            retBytes[4] = PartialPageControl;

            return retBytes;
        }
    }
}
