using caltatra.DevTools.Converter;
using Xunit;

namespace caltatra.DevTools.Tests
{
	public class ConverterTests
	{
		[Fact]
		public void HexTextIsUpperCaseBothWays()
		{
			// the MSS serial check compares this text with 6-bit (upper case only) characters
			Assert.Equal("AB0C", HEXString.FromByteArray(new byte[] { 0xAB, 0x0C }));
			Assert.Equal("AB 0C", HEXString.FromByteArray(new byte[] { 0xAB, 0x0C }, " "));
			Assert.Equal(new byte[] { 0xAB, 0x0C }, HEXString.ToByteArray("AB 0c"));
		}

		[Fact]
		public void SixBitCodeDecodesDigitsAndLetters()
		{
			// 110010 110101 010011 000000 ...: '2' (0x32) stays, 0x13 becomes 'S', the zero padding goes
			Assert.Equal("25S", ASCII_6bit.ToASCIIString(new byte[] { 0xCB, 0x54, 0xC0, 0x00 }, 0));
		}
	}
}
