using System;

namespace caltatra.DevTools.DataStructures.NFC.TLV_Blocks
{
    /// <summary>
    /// Terminator TLV: the one byte 0xFE, the last TLV in the tag memory.
    /// </summary>
    public class TerminatorTlv : TLV_Block
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public TerminatorTlv()
            : base(new Byte[] { (byte)TlvTypes.TerminatorTLV })
        {
        }
    }
}
