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
			crc.CopyTo(whole, 8);
			Assert.Equal(new byte[] { 0, 0 }, Checksum.GetCRC16(whole));
		}
	}
}
