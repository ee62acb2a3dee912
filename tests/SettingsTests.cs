/*
 * Round-trips the HostControl settings classes through their Save and Load methods in a throw-away
 * folder. The constructor points the static Definitions.SETTINGS_PATH at a new folder from
 * Host.NewFolder, and Dispose deletes that folder, so each test starts with no settings files.
 * Because SETTINGS_PATH is static, the Host collection keeps these tests from running in parallel
 * with other tests in that collection.
 */
using System.IO;
using caltatra.DevTools.HostControl;
using caltatra.DevTools.HostControl.Settings;
using Xunit;

namespace caltatra.DevTools.Tests
{
	[Collection("Host")]
	public class SettingsTests : System.IDisposable
	{
		/// <summary>
		/// The result is concatenated directly with "Settings/", so it must end in a path
		/// separator.
		/// </summary>
		private string m_folder = Host.NewFolder();

		public SettingsTests()
		{
			Definitions.SETTINGS_PATH = m_folder + "Settings/";
		}

		public void Dispose()
		{
			Directory.Delete(m_folder, true);
		}

		[Fact]
		public void SaveThenLoadGivesBackChangedValues()
		{
			PCanSettings pcan = new PCanSettings();
			pcan.HostAddress_HEX = "01100200";
			// AddressSkip takes the first and last address to skip; Load must give back the last
			// one, 0x1F.
			pcan.DetectSkip.AddressSkipList.Add(new PCanSettings.AddressSkip(0x10, 0x1F));
			Assert.True(pcan.Save());
			PCanLoggingSettings logging = new PCanLoggingSettings();
			logging.LoggingLED = LEDControl.LEDs.LEDRed;
			logging.LogUdpSettings.LocalPort = 47000;
			Assert.True(logging.Save());
			UdpListenerSettings listener = new UdpListenerSettings();
			listener.LocalPort = 47001;
			Assert.True(listener.Save());
			UdpLoggingSettings udp = new UdpLoggingSettings();
			udp.ThreadIdleTime_ms = 42;
			Assert.True(udp.Save());
			ScreenLoggingSettings screen = new ScreenLoggingSettings();
			screen.MaxTextLength = 123;
			Assert.True(screen.Save());
			TextFileLoggingSettings text = new TextFileLoggingSettings();
			text.FileHeader = "a;b";
			Assert.True(text.Save());
			XmlLoggingSettings xml = new XmlLoggingSettings();
			xml.DocumentName = "Doc";
			xml.FileMaxDuration = System.TimeSpan.FromHours(25);
			Assert.True(xml.Save());

			// Each value is read through a fresh Load, so it comes from the file written by Save
			// and not from the objects above.
			Assert.Equal("01100200", PCanSettings.Load().HostAddress_HEX);
			Assert.Equal(0x1F, PCanSettings.Load().DetectSkip.AddressSkipList[0].GetLastToSkip());
			Assert.Equal(LEDControl.LEDs.LEDRed, PCanLoggingSettings.Load().LoggingLED);
			Assert.Equal(47000, PCanLoggingSettings.Load().LogUdpSettings.LocalPort);
			Assert.Equal(47001, UdpListenerSettings.Load().LocalPort);
			Assert.Equal(42, UdpLoggingSettings.Load().ThreadIdleTime_ms);
			Assert.Equal(123, ScreenLoggingSettings.Load().MaxTextLength);
			Assert.Equal("a;b", TextFileLoggingSettings.Load().FileHeader);
			Assert.Equal("Doc", XmlLoggingSettings.Load().DocumentName);
			Assert.Equal(System.TimeSpan.FromHours(25), XmlLoggingSettings.Load().FileMaxDuration);
		}

		[Fact]
		public void SaveDefaultWritesTheDefaults()
		{
			Definitions.SaveDefaultSettings();
			string[] files = Directory.GetFiles(Definitions.SETTINGS_PATH);
			System.Array.Sort(files);
			// SaveDefaultSettings writes only these four logging files; the PCan settings need
			// their own SaveDefault call below.
			Assert.Equal(new string[] { "ScreenLoggingSettings.xml", "TextFileLoggingSettings.xml", "UDPLoggingSettings.xml", "XmlLoggingSettings.xml" },
				System.Array.ConvertAll(files, Path.GetFileName));
			Assert.True(PCanSettings.SaveDefault());
			PCanSettings.AddressSkip skip = PCanSettings.Load().DetectSkip.AddressSkipList[0];
			Assert.Equal(0x50, skip.GetFirstToSkip());
			Assert.Equal(0x60, skip.GetLastToSkip());
			UdpLoggingSettings udp = UdpLoggingSettings.Load();
			Assert.Equal(2, udp.RemoteHostList.Count);
			// Default UDP logging has two remote hosts, the second being localhost on port 65535.
			Assert.Equal("localhost", udp.RemoteHostList[1].Address);
			Assert.Equal(65535, udp.RemoteHostList[1].Port);
			Assert.Equal(".txt", TextFileLoggingSettings.Load().FileExtension);
			Assert.Equal("NewDocument", XmlLoggingSettings.Load().DocumentName);
			Assert.Equal(15000, ScreenLoggingSettings.Load().MaxTextLength);
		}

		[Fact]
		public void LoadOfMissingOrBrokenFileGivesDefaultsAndError()
		{
			string error;
			// A missing file still yields an object with default values, and the failure is
			// reported through error.
			Assert.Equal("01100100", PCanSettings.Load(out error).HostAddress_HEX);
			Assert.NotEmpty(error);

			Directory.CreateDirectory(Definitions.SETTINGS_PATH);
			// Truncated XML breaks deserialization, so Load falls back to the defaults, port 11000
			// with no remote hosts, instead of keeping a partial value.
			File.WriteAllText(Definitions.SETTINGS_PATH + Definitions.SettingsUDPLoggingFileName, "<UdpLoggingSettings><LocalPort>x");
			UdpLoggingSettings udp = UdpLoggingSettings.Load(out error);
			Assert.Equal(11000, udp.LocalPort);
			Assert.Empty(udp.RemoteHostList);
			Assert.NotEmpty(error);
		}

		[Fact]
		public void StoredExtensionWithoutDotComesBackWithOne()
		{
			TextFileLoggingSettings text = new TextFileLoggingSettings();
			text.FileExtension = "log";
			text.Save();
			XmlLoggingSettings xml = new XmlLoggingSettings();
			xml.FileExtension = "";
			xml.Save();

			// Load adds a missing leading dot, but an empty extension stays empty rather than
			// becoming a lone dot.
			Assert.Equal(".log", TextFileLoggingSettings.Load().FileExtension);
			Assert.Equal("", XmlLoggingSettings.Load().FileExtension);
			// Saving the same object again overwrites its file, so the next Load sees the new
			// extension.
			xml.FileExtension = "xml";
			xml.Save();
			Assert.Equal(".xml", XmlLoggingSettings.Load().FileExtension);
		}
	}
}
