/*
 * Collects bytes read from an NFC tag in 4-byte blocks and turns them into a list of TLVs, and
 * serializes that list back to bytes for writing. AddReadBytes buffers each chunk, optionally
 * takes the first 4 bytes as the CC block once, and moves every complete TLV it can parse from the
 * front of the buffer into NfcTlvList. Between reads, StillToRead and NextBlockToRead tell the
 * caller how many more bytes to fetch and from which block, so a read loop alternates AddReadBytes
 * with these two properties until StillToRead is 0. Clear, called by the constructor, resets the
 * CC block, the buffer, the list and the block counter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using caltatra.DevTools.DataStructures.NFC.TLV_Blocks;

namespace caltatra.DevTools.DataStructures.NFC
{
    public class NFC_TLV_Manager
    {
        public List<NFC_TLV> NfcTlvList = new List<NFC_TLV>();
        public CCblock CC_Block;
        /// <summary>
        /// Bytes not yet parsed into a TLV; after each AddReadBytes the front of this buffer is
        /// where the next TLV starts.
        /// </summary>
        private List<Byte> m_ReceivedBytesNotConverted = new List<byte>();
        private bool m_FirstReadBlockCC;
        /// <summary>
        /// Index of the last block read; Clear sets it to 2 or 3, so reading starts at block 3 (the
        /// CC block) or block 4.
        /// </summary>
        private int m_LastBlockRead;

        public NFC_TLV_Manager(bool _firstBytesAreCcBlock)
        {
            m_FirstReadBlockCC = _firstBytesAreCcBlock;
            Clear();
        }

        public void AddReadBytes(Byte[] _byteArray)
        {
            m_ReceivedBytesNotConverted.AddRange(_byteArray);
            // Counts whole 4-byte blocks only, because integer division drops any remainder: 16
            // bytes add 4 blocks, 6 bytes add 1.
            m_LastBlockRead += (_byteArray.Length / 4);
            //If a CC Block is contained and not already read, get it!
            if (m_FirstReadBlockCC && CC_Block == null)
            {
                // Runs only once, while CC_Block is null, and needs at least 4 buffered bytes, or
                // GetRange throws.
                CC_Block = new CCblock(m_ReceivedBytesNotConverted.GetRange(0, 4).ToArray());
                m_ReceivedBytesNotConverted.RemoveRange(0, 4);
            }

            //Check if there are TLVs available and add them to the List
            NFC_TLV[] tlvArray = null;
            // Any exception from parsing is swallowed, so the buffered bytes stay and the next
            // call retries on the larger buffer.
            try
            {
                tlvArray = NFC_TLV.GetTlvList(m_ReceivedBytesNotConverted.ToArray());
            }
            catch { }
            if (tlvArray != null)
            {
                foreach (NFC_TLV tlv in tlvArray)
                {
                    // Each parsed TLV's total length is removed from the front in turn, which
                    // relies on GetTlvList returning TLVs in buffer order starting at offset 0.
                    m_ReceivedBytesNotConverted.RemoveRange(0, tlv.TotalByteLength);
                }
                NfcTlvList.AddRange(tlvArray);
            }
        }

        /// <summary>
        /// Bytes the caller should read next: 0 once the last parsed TLV is a Terminator, 4 when
        /// nothing is buffered, otherwise what the partial TLV still lacks, rounded up to whole
        /// blocks.
        /// </summary>
        public int StillToRead
        {
            get {
                //Check if there may be another TLV!
                if (NfcTlvList.Count > 0 && NfcTlvList[NfcTlvList.Count - 1].T == (int)TLV_Block.TlvTypes.TerminatorTLV)
                {
                    return 0; //Terminator was read!
                }
                int numToRead;
                if (m_ReceivedBytesNotConverted.Count == 0)
                {
                    numToRead = 4; // 4 Byte is minimal NFC TLV size
                }
                else
                {
                    // Example: a TLV header giving a total length of 10 with 3 bytes buffered
                    // leaves 7, which the loop rounds up to 8; a positive result returns here and
                    // skips the capacity check below.
                    numToRead = NFC_TLV.GetTlvTotalLength(m_ReceivedBytesNotConverted.ToArray()) - m_ReceivedBytesNotConverted.Count;
                    if (numToRead > 0)
                    {
                        while (numToRead % 4 != 0)
                        {
                            numToRead++;
                        }
                        return numToRead;
                    }
                }
                //Check if TLV Size is bigger than tag Size --> Return 0!
                if (CC_Block != null && TotalTlvBytes + m_ReceivedBytesNotConverted.Count + numToRead >= CC_Block.MemoryInBytes)
                {
                    numToRead = 0;
                }
                return numToRead;
            }
        }

        /// <summary>
        /// The byte cast keeps only the low 8 bits of the counter plus one.
        /// </summary>
        public Byte NextBlockToRead { get { return (byte)(m_LastBlockRead + 1); } }

        /// <summary>
        /// Sums only parsed TLVs; the CC block and buffered bytes are not counted.
        /// </summary>
        public int TotalTlvBytes
        {
            get {
                int numTlvBytes = 0;
                foreach (NFC_TLV tlv in NfcTlvList)
                {
                    numTlvBytes += tlv.TotalByteLength;
                }
                return numTlvBytes;
            }
        }
        
        public void Clear()
        {
            CC_Block = null;
            m_ReceivedBytesNotConverted = new List<byte>();
            NfcTlvList.Clear();
            // Gives NextBlockToRead 3 when the CC block is read first, and 4 when it is not.
            if (m_FirstReadBlockCC) m_LastBlockRead = 2;
            else m_LastBlockRead = 3;
        }

        /// <summary>
        /// Returns null when no TLV in the list is an NDEF message.
        /// </summary>
        public NdefRecord[] GetNdefRecordsOfFirstNdefMessage()
        {
            for (int i = 0; i < NfcTlvList.Count; i++)
            {
                if (NfcTlvList[i].IsNdefMessage)
                {
                    NdefMessage ndefMessage = new NdefMessage(NfcTlvList[i].ToByteArray());
                    return ndefMessage.GetRecords();
                }
            }
            return null;
        }

        /// <summary>
        /// Returns an empty array, not null, when no NDEF message is found.
        /// </summary>
        public NdefMessage[] GetNdefMessages()
        {
            List<NdefMessage> messageList = new List<NdefMessage>();
            for (int i = 0; i < NfcTlvList.Count; i++)
            {
                if (NfcTlvList[i].IsNdefMessage)
                {
                    messageList.Add(new NdefMessage(NfcTlvList[i].ToByteArray()));
                }
            }
            return messageList.ToArray();
        }

        /// <summary>
        /// Returns null when the CC block marks the tag as not writable; with no CC block, no
        /// capacity check is made.
        /// </summary>
        public Byte[] GetTlvBytesToWrite()
        {
            if (CC_Block != null && CC_Block.IsWriteDisabled) return null;
            if (NfcTlvList.Count == 0 || NfcTlvList[NfcTlvList.Count - 1].T != (byte)TLV_Block.TlvTypes.TerminatorTLV)
            {
                // This adds the Terminator to NfcTlvList itself, so the list keeps it after the
                // call.
                NfcTlvList.Add(new NFC_TLV(new TerminatorTlv()));
            }
            List<Byte> tlvBytesList = new List<byte>();
            for (int i = 0; i < NfcTlvList.Count; i++)
            {
                tlvBytesList.AddRange(NfcTlvList[i].ToByteArray());
            }

            if (CC_Block != null && tlvBytesList.Count > CC_Block.MemoryInBytes)
            {
                int numOfTerminatorTlvs = 0;
                for (int i = NfcTlvList.Count - 1; i >= 0; i--)
                {
                    if (NfcTlvList[i].T != (byte)TLV_Block.TlvTypes.TerminatorTLV) break;
                    else numOfTerminatorTlvs++;
                }
                // Removes one byte for each Terminator at the end of the list before checking the
                // size again.
                tlvBytesList.RemoveRange(tlvBytesList.Count - numOfTerminatorTlvs, numOfTerminatorTlvs);
                if (tlvBytesList.Count > CC_Block.MemoryInBytes)
                {
                    throw new Exception("Byte Array does not fit into Tag!");
                }
            }
            
            return tlvBytesList.ToArray();
        }


    }
}
