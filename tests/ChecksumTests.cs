/*
 * Tests GetCRC16 on two properties: a frame followed by its own CRC gives a zero CRC, and the
 * digits 1 to 9 give the known check value in either byte order.
 */
using Xunit;

namespace caltatra.DevTools.Tests
{
	public class ChecksumTests
	{
		[Fact]
		public void Crc16AppendedToFrameGivesZero()
		{
			byte[] frame = { 2, 68, 0, 6, 16, 16, 255, 1 };
			byte[] crc = Checksum.GetCRC16(frame);
			byte[] whole = new byte[10];
			frame.CopyTo(whole, 0);
			// The default order puts the low byte first, and it fills bytes 8 and 9.
			crc.CopyTo(whole, 8);
			Assert.Equal(new byte[] { 0, 0 }, Checksum.GetCRC16(whole));
		}

		[Fact]
		public void Crc16GivesTheCheckValueInTheAskedByteOrder()
		{
			// CRC-16/MCRF4XX (reflected 0x8408, preset 0xFFFF) of "123456789" is 0x6F91
			byte[] digits = { 0x31, 0x32, 0x33, 0x34, 0x35, 0x36, 0x37, 0x38, 0x39 };
			Assert.Equal(new byte[] { 0x91, 0x6F }, Checksum.GetCRC16(digits));
			Assert.Equal(new byte[] { 0x6F, 0x91 }, Checksum.GetCRC16(0xFFFF, 0x8408, digits, true));
		}
	}
}
