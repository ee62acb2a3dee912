/*
 * Reads and writes a 5-byte Lock Control TLV: type byte, length 3, then the Position, Size and
 * PageControl bytes. The constructor checks type and length, the properties split the value bytes
 * into nibbles, and GetByteAddr and GetNumBytesLockedPerLockBit turn those nibbles into a byte
 * address and a byte count. ToByteArray rebuilds the same 5 bytes.
 */
using System;

namespace caltatra.DevTools.DataStructures.NFC.TLV_Blocks
{
    public class LockControl
    {
        //As specified in NFC Forum
        private Byte Position;
        private Byte Size;
        private Byte PageControl;

        /// <summary>
        /// High nibble of Position; the low nibble is the byte offset within that page.
        /// </summary>
        public int PageAddress { get { return ((Position & 0xF0) >> 4); } }
        public int ByteOffset { get { return (Position & 0x0F); } }
        /// <summary>
        /// A Size of 0 stands for 256 lock bits.
        /// </summary>
        public int NumberOfBits
        {
            get
            {
                if (Size == 0) return 256;
                else return Size;
            }
        }
        /// <summary>
        /// Low nibble of PageControl, used as a power of two: 2 gives 4 bytes per page.
        /// </summary>
        public int BytesPerPage { get { return (PageControl & 0x0F); } }
        public int BytesLockedPerLockBit { get { return ((PageControl & 0xF0) >> 4); } }

        public LockControl(Byte[] _lockControlTlvBytes)
        {
            // Exactly 5 bytes are accepted, so a longer array is rejected as well.
            if (_lockControlTlvBytes.Length != 5)
            {
                throw new ArgumentException("Not enough bytes to contain a Lock Control TLV");
            }
            if (_lockControlTlvBytes[0] != (byte)TLV_Block.TlvTypes.LockControlTLV)
            {
                throw new ArgumentException("Bytes do not represent a Lock Control TLV");
            }
            if (_lockControlTlvBytes[1] != 3)
            {
                throw new ArgumentException("Bytes do not represent a Lock Control TLV (Wrong L value)");
            }

            Position = _lockControlTlvBytes[2];
            Size = _lockControlTlvBytes[3];
            PageControl = _lockControlTlvBytes[4];
        }

        public int GetByteAddr()
        {
            // Example: Position 0x4A and PageControl 0x32 give page 4 × 2^2 + offset 10 = byte 26.
            return (int)(PageAddress * Math.Pow(2, BytesPerPage) + ByteOffset);
        }

        public int GetNumBytesLockedPerLockBit()
        {
            // With PageControl 0x32 the high nibble 3 gives 2^3 = 8 bytes per lock bit.
            return (int)Math.Pow(2, BytesLockedPerLockBit);
        }

        public Byte[] ToByteArray()
        {
            Byte[] retBytes = new byte[5];
            retBytes[0] = (byte)TLV_Block.TlvTypes.LockControlTLV;
            retBytes[1] = 0x03;

            retBytes[2] = Position;
            retBytes[3] = Size;
            retBytes[4] = PageControl;

            return retBytes;
        }
    }
}
