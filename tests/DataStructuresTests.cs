/*
 * Exercises the converters for NFC and UHF tag data by building byte images by hand, decoding them
 * and checking the parts. NDEF messages go to TLV bytes and back, and the tests pin where the
 * short and long length forms switch. NFC_TLV_Manager is fed tag memory in the amounts it asks for
 * through NextBlockToRead and StillToRead, and then yields TLVs, messages and bytes to write.
 * ReadEPC answers are built from 6-bit encoded UIIs, with and without antenna grouping, and
 * decoded into tags, RSSI values and antenna numbers.
 */
using System.Collections.Generic;
using caltatra.DevTools.Converter;
using caltatra.DevTools.DataStructures;
using caltatra.DevTools.DataStructures.NFC;
using caltatra.DevTools.DataStructures.NFC.TLV_Blocks;
using caltatra.DevTools.DataStructures.UHF;
using Xunit;
using UHF_TagUID_MSS = caltatra.DevTools.DataStructures.UHF.UHF_TagUID_MSS;

namespace caltatra.DevTools.Tests
{
	public class DataStructuresTests
	{
		// ---- NDEF messages ----

		[Fact]
		public void NdefMessageGoesToBytesAndBack()
		{
			NdefMessage msg = new NdefMessage();
			msg.AddRecord(NdefRecord.GetWktTextRecord("en", "Grüß"));
			msg.AddRecord(NdefRecord.GetWktUriRecord("https://www.caltatra.com"));
			msg.AddRecord(NdefRecord.GetMimeTypeRecord("text/plain", ASCII.ToByteArray("plain")));
			msg.AddRecord(NdefRecord.GetExternalTypeRecord("caltatra.com", "cfg", new byte[300]));
			msg.AddRecord(NdefRecord.GetAbsoluteUriRecord("http://x.org/a"));
			byte[] bytes = msg.ToByteArray();

			// 300 payload bytes: a long record, and a message over 254 bytes: 03 FF hi lo
			Assert.Equal(new byte[] { 0x03, 0xFF }, new[] { bytes[0], bytes[1] });
			// The TLV is 03, FF and a two-byte big-endian length, so the length counts every byte
			// after those four.
			Assert.Equal(bytes.Length - 4, bytes[2] * 256 + bytes[3]);

			NdefMessage back = new NdefMessage(bytes);
			Assert.Equal(5, back.GetRecords().Length);
			Assert.Equal("T", back.GetRecordAt(0).GetTypeString());
			Assert.Equal("Grüß", back.GetRecordAt(0).GetPayloadString());
			// The first payload byte of the URI record is the prefix code, while GetPayloadString
			// gives back the whole URI.
			Assert.Equal(0x02, back.GetRecordAt(1).PayloadBytes[0]);
			Assert.Equal("https://www.caltatra.com", back.GetRecordAt(1).GetPayloadString());
			Assert.Equal("plain", back.GetRecordAt(2).GetPayloadString());
			NdefRecord ext = back.GetRecordAt(3);
			Assert.Equal("caltatra.com:cfg", ext.GetTypeString());
			Assert.False(ext.ShortRecord);
			Assert.Equal(300, ext.PayloadBytes.Length);
			Assert.Equal("http://x.org/a", back.GetRecordAt(4).GetTypeString());
			// The record as built (msg, not the decoded copy) has an empty payload, so its payload
			// string is "".
			Assert.Equal("", msg.GetRecordAt(4).GetPayloadString());   // built with no payload
			Assert.True(back.GetRecordAt(0).MessageBegin && !back.GetRecordAt(0).MessageEnd);
			Assert.True(!back.GetRecordAt(4).MessageBegin && back.GetRecordAt(4).MessageEnd);
			Assert.Null(back.GetRecordAt(5));

			NdefMessage chunked = new NdefMessage();
			byte[] type = ASCII.ToByteArray("text/plain");
			chunked.AddChunkedRecord(0x02, type, ASCII.ToByteArray("ab"));
			chunked.AddChunkedRecord(0x02, type, ASCII.ToByteArray("cd"));
			chunked.AddChunkedRecord(0x02, type, ASCII.ToByteArray("ef"));
			NdefRecord[] parts = new NdefMessage(chunked.ToByteArray()).GetRecords();
			Assert.Equal(3, parts.Length);
			Assert.Equal("text/plain", parts[0].GetTypeString());
			Assert.Equal(new[] { true, true, false }, new[] { parts[0].ChunkFlag, parts[1].ChunkFlag, parts[2].ChunkFlag });
			// Only the first chunk keeps its own TNF and type; the later chunks carry TNF 6
			// (unchanged), and only the last has the chunk flag clear.
			Assert.Equal(new byte[] { 0x02, 0x06, 0x06 }, new[] { parts[0].Tnf, parts[1].Tnf, parts[2].Tnf });
			Assert.Equal("abcdef", parts[0].GetPayloadString() + ASCII.FromByteArray(parts[1].PayloadBytes) + ASCII.FromByteArray(parts[2].PayloadBytes));

			// a long record (SR clear) with a 2-byte payload keeps its form: C2 01 00000002 "a" "xy"
			byte[] longForm = { 0x03, 0x09, 0xC2, 0x01, 0x00, 0x00, 0x00, 0x02, 0x61, 0x78, 0x79 };
			// C2 sets MB and ME with SR clear and TNF 2, so the payload length takes four bytes: 1
			// + 1 + 4 + 1 + 2 = 9, matching the TLV length 09.
			Assert.Equal("a", new NdefMessage(longForm).GetRecordAt(0).GetTypeString());
			Assert.Equal(longForm, new NdefMessage(longForm).ToByteArray());

			// a bad record (TNF 7 after a Text record) or a value shorter than its length is an error
			Assert.Throws<System.ArgumentException>(() => new NdefMessage(new byte[] { 0x03, 0x0A, 0x91, 0x01, 0x01, 0x54, 0x00, 0x57, 0x00, 0x00, 0x00, 0x00 }));
			// The TLV length is 5, but only four bytes follow it, and the record's one payload
			// byte is also missing.
			Assert.ThrowsAny<System.ArgumentException>(() => new NdefMessage(new byte[] { 0x03, 0x05, 0xD2, 0x01, 0x01, 0x61 }));
		}

		[Theory]
		[InlineData(250, 0x12, 2)]   // record 254 bytes: one-byte TLV length
		[InlineData(251, 0x12, 4)]   // record 255 bytes: 0xFF and two length bytes
		[InlineData(255, 0x12, 4)]   // payload 255: still a short record
		[InlineData(256, 0x02, 4)]   // payload 256: long record (SR clear)
		public void LengthFormsSwitchAtTheirLimits(int _payloadLength, byte _srAndTnf, int _tlvHeadLength)
		{
			NdefMessage msg = new NdefMessage();
			msg.AddRecord(NdefRecord.GetMimeTypeRecord("a", new byte[_payloadLength]));
			byte[] bytes = msg.ToByteArray();

			// Subtracting the record's own length leaves the TLV head. With a 250-byte payload the
			// record is 1 + 1 + 1 + 1 + 250 = 254, which fits the one-byte form. With 251 it is
			// 255, which needs FF and two length bytes.
			Assert.Equal(_tlvHeadLength, bytes.Length - (int)msg.GetRecordAt(0).TotalByteLength);
			// The mask drops MB, ME and CF and keeps SR (0x10), IL and TNF: 0x12 is a short MIME
			// record and 0x02 a long one.
			Assert.Equal(_srAndTnf, bytes[_tlvHeadLength] & 0x1F);
			Assert.Equal(_payloadLength, new NdefMessage(bytes).GetRecordAt(0).PayloadBytes.Length);
		}

		// ---- NFC tag memory ----

		private static List<byte> TagMemory(params byte[][] _parts)
		{
			List<byte> mem = new List<byte>();
			foreach (byte[] part in _parts) mem.AddRange(part);
			while (mem.Count % 4 != 0) mem.Add(0x00);
			return mem;
		}

		[Fact]
		public void NfcTagMemoryIsReadBlockByBlock()
		{
			NdefMessage msg = new NdefMessage();
			msg.AddRecord(NdefRecord.GetWktUriRecord("https://www.caltatra.com"));
			byte[] lockTlv = { 0x01, 0x03, 0xA0, 0x0C, 0x34 };
			// blocks 3..10: CC (48 bytes of memory), Lock Control TLV, NDEF Message TLV (19 bytes), Terminator
			List<byte> mem = TagMemory(new byte[] { 0xE1, 0x10, 0x06, 0x00 }, lockTlv, msg.ToByteArray(), new byte[] { 0xFE });

			NFC_TLV_Manager manager = new NFC_TLV_Manager(true);
			List<int> blocks = new List<int>();
			List<int> toRead = new List<int>();
			int count = 4;
			while (count > 0)
			{
				blocks.Add(manager.NextBlockToRead);
				// Block 3 is the first byte of mem, so block b starts at byte (b - 3) * 4.
				manager.AddReadBytes(mem.GetRange((manager.NextBlockToRead - 3) * 4, count).ToArray());
				count = manager.StillToRead;
				toRead.Add(count);
			}

			// Block 5 finishes the Lock TLV and gives the NDEF TLV length 0x11 and its first value
			// byte. That leaves 16 bytes, which are read from block 6 in one go. The reader then
			// skips to block 10 to look for the TLV that follows.
			Assert.Equal(new[] { 3, 4, 5, 6, 10 }, blocks);
			Assert.Equal(new[] { 4, 4, 16, 4, 0 }, toRead);
			Assert.Equal(48, manager.CC_Block.MemoryInBytes);
			Assert.Equal("1.0", manager.CC_Block.VersionSupported);
			Assert.Equal(new byte[] { 0x01, 0x03, 0xFE }, manager.NfcTlvList.ConvertAll(t => t.T).ToArray());
			Assert.Equal(lockTlv, manager.NfcTlvList[0].ToByteArray());
			Assert.Equal("https://www.caltatra.com", manager.GetNdefRecordsOfFirstNdefMessage()[0].GetPayloadString());
			Assert.Single(manager.GetNdefMessages());
			// The bytes to write start after the CC: Lock TLV 5 + NDEF TLV 19 + Terminator 1 = 25.
			Assert.Equal(mem.GetRange(4, 25).ToArray(), manager.GetTlvBytesToWrite());
		}

		[Fact]
		public void LongNdefTlvAfterNullTlvsIsReadToTheEnd()
		{
			NdefMessage msg = new NdefMessage();
			msg.AddRecord(NdefRecord.GetMimeTypeRecord("a", new byte[300]));
			byte[] tlv = msg.ToByteArray();   // 03 FF 01 33 + 307 bytes
			// Three Null TLVs, then the 311-byte NDEF TLV and FE make 315 bytes, padded to 316.
			List<byte> mem = TagMemory(new byte[] { 0x00, 0x00, 0x00 }, tlv, new byte[] { 0xFE });

			NFC_TLV_Manager manager = new NFC_TLV_Manager(false);
			manager.AddReadBytes(mem.GetRange(0, 4).ToArray());   // 00 00 00 03: only the type of the NDEF TLV
			Assert.Equal(4, manager.StillToRead);
			manager.AddReadBytes(mem.GetRange(4, 4).ToArray());   // FF 01 33 xx
			// Eight bytes read include 03 FF 01 33 and one value byte. The other 306 value bytes
			// round up to 308, which reaches the end of the padded memory.
			Assert.Equal(308, manager.StillToRead);               // 311 - 5 bytes, rounded up to blocks
			manager.AddReadBytes(mem.GetRange(8, 308).ToArray());
			Assert.Equal(0, manager.StillToRead);
			Assert.Equal(new[] { 1, 1, 1, 311, 1 }, manager.NfcTlvList.ConvertAll(t => t.TotalByteLength).ToArray());
			Assert.Equal(300, manager.GetNdefMessages()[0].GetRecordAt(0).PayloadBytes.Length);
		}

		[Fact]
		public void TlvBytesToWriteFitTheTag()
		{
			NdefMessage msg = new NdefMessage();
			msg.AddRecord(NdefRecord.GetMimeTypeRecord("a", new byte[10]));   // NDEF TLV of 16 bytes

			// no CC block: a Terminator is appended
			NFC_TLV_Manager manager = new NFC_TLV_Manager(false);
			manager.NfcTlvList.Add(new NFC_TLV(new TLV_Block(msg.ToByteArray())));
			byte[] bytes = manager.GetTlvBytesToWrite();
			// Without a CC block, the 16 TLV bytes get a trailing FE.
			Assert.Equal(17, bytes.Length);
			Assert.Equal(0xFE, bytes[16]);

			// 16 bytes of memory: the Terminator is left out
			manager = new NFC_TLV_Manager(true);
			// A size byte of 02 gives 2 * 8 = 16 bytes, which the NDEF TLV fills exactly.
			manager.AddReadBytes(new byte[] { 0xE1, 0x10, 0x02, 0x00 });
			manager.NfcTlvList.Add(new NFC_TLV(new TLV_Block(msg.ToByteArray())));
			Assert.Equal(msg.ToByteArray(), manager.GetTlvBytesToWrite());

			// write access 0x0F: nothing to write
			manager = new NFC_TLV_Manager(true);
			manager.AddReadBytes(new byte[] { 0xE1, 0x10, 0x02, 0x0F });
			Assert.Null(manager.GetTlvBytesToWrite());
		}

		// ---- UHF tag data ----

		/// <summary>
		/// ISO/IEC 15962 6-bit code (the low 6 bits of each character), zero padded to whole words.
		/// </summary>
		private static byte[] Encode6bit(string _text)
		{
			// The bits are rounded up to 16-bit words. For example, 13 characters are 78 bits, (78
			// + 15) / 16 = 5 words, so 10 bytes.
			byte[] bytes = new byte[(_text.Length * 6 + 15) / 16 * 2];
			for (int pos = 0; pos < _text.Length * 6; pos++)
			{
				// This takes bit 5 down to bit 0 of the character and packs it MSB-first into the
				// output.
				int bit = (_text[pos / 6] >> (5 - pos % 6)) & 1;
				bytes[pos / 8] |= (byte)(bit << (7 - pos % 8));
			}
			return bytes;
		}

		/// <summary>
		/// The tag data: PC word and UII.
		/// </summary>
		private static byte[] TagData(byte[] _pc, byte[] _uii)
		{
			List<byte> data = new List<byte>(_pc);
			data.AddRange(_uii);
			return data.ToArray();
		}

		/// <summary>
		/// A ReadEPC tag record: length, RSSI 00 hi lo (making the length odd), tag data.
		/// </summary>
		private static byte[] TagRecord(byte[] _rssi, byte[] _tagData)
		{
			// The length byte counts the RSSI and tag-data bytes. An empty RSSI array gives a
			// record without RSSI.
			List<byte> rec = new List<byte> { (byte)(_rssi.Length + _tagData.Length) };
			rec.AddRange(_rssi);
			rec.AddRange(_tagData);
			return rec.ToArray();
		}

		private static string MssSerial(string _number)
		{
			// This prefixes the number with the hex text of its CRC-16, which gives the serial
			// form that the MSS check accepts.
			return HEXString.FromByteArray(Checksum.GetCRC16(0xFFFF, 0xB0C1, ASCII.ToByteArray(_number), false)) + _number;
		}

		/// <summary>
		/// The low byte of this PC word is what GetAFI returns (0xA2).
		/// </summary>
		private static readonly byte[] UidPC = { 0x41, 0xA2 };
		private static readonly byte[] EpcPC = { 0x30, 0x00 };
		private static readonly byte[] Epc = HEXString.ToByteArray("E200 3411 B802 0110 8312 4567");

		[Fact]
		public void UhfReadEpcAnswerGivesTagTexts()
		{
			string mss = "25SQCMICSAB" + MssSerial("123456");
			byte[] mssRec = TagRecord(new byte[] { 0x00, 0xFD, 0x76 }, TagData(UidPC, Encode6bit(mss)));
			byte[] epcRec = TagRecord(new byte[] { 0x00, 0x00, 0x64 }, TagData(EpcPC, Epc));
			byte[] qcRec = TagRecord(new byte[0], TagData(UidPC, Encode6bit("25SQCABCD1234")));
			// The leading byte is the tag count for the answer without antenna numbers.
			List<byte> data = new List<byte> { 2 };
			data.AddRange(mssRec);
			data.AddRange(epcRec);

			double[] rssi;
			UHF_TagUII[] tags = UHF_TagUII.DecodeFromReadEPC(data.ToArray(), false, out rssi);
			// The RSSI words are signed tenths: FD76 is -650, giving -65.0, and 0064 is 100,
			// giving 10.0.
			Assert.Equal(new[] { -65.0, 10.0 }, rssi);
			Assert.Equal(2, tags.Length);
			Assert.True(tags[0].IsQC_UID && tags[0].IsMssUID);
			Assert.Equal(0xA2, tags[0].GetAFI());
			Assert.Equal("25S-QC-MICS-A B " + MssSerial("123456"), tags[0].GetDefaultTextRepresentation());
			Assert.True(tags[1].IsEPC);
			Assert.Equal("E2 00 34 11 B8 02 01 10 83 12 45 67", tags[1].GetDefaultTextRepresentation());

			// total count, then antenna 1 with two tags, antenna 2 with one
			data = new List<byte> { 3, 1, 2 };
			data.AddRange(mssRec);
			data.AddRange(epcRec);
			data.AddRange(new byte[] { 2, 1 });
			data.AddRange(qcRec);
			tags = UHF_TagUII.DecodeFromReadEPC(data.ToArray(), true, out rssi);
			Assert.Equal(3, tags.Length);
			// qcRec has no RSSI bytes, so only two RSSI values come back for three tags.
			Assert.Equal(new[] { -65.0, 10.0 }, rssi);
			Assert.True(tags[2].IsQC_UID && !tags[2].IsMssUID);
			Assert.Equal("25S-QC-ABCD-1234", tags[2].GetDefaultTextRepresentation());
			int[] antennas;
			UHF_TagUII.DecodeFromReadEPC_GetAntNums(data.ToArray(), out antennas, out rssi);
			Assert.Equal(new[] { 1, 1, 2 }, antennas);
		}

		[Fact]
		public void MssSerialNumberIsChecked()
		{
			// The characters before 123456 are not the CRC text of that number, so the constructor
			// throws.
			Assert.Throws<System.ArgumentException>(() => new UHF_TagUID_MSS("25SQCMICSAB0000123456"));
			// an MSS tag whose check fails is shown in the plain UID form
			UHF_TagUII tag = new UHF_TagUII(TagData(UidPC, Encode6bit("25SQCMICSAB0000123456")));
			Assert.True(tag.IsMssUID);
			Assert.Equal("25S-QC-MICSAB0000123456", tag.GetDefaultTextRepresentation());
			// product groups with a version character carry no checked serial number
			Assert.Equal("25S-QC-MICS-L B 2 0000123456", new UHF_TagUID_MSS("25SQCMICSLB20000123456").UIDString);
		}
	}
}
