/*
 * Holds the helpers the host tests share and checks the text, XML and UDP loggers. Each logger
 * writes from its own thread, so tests poll the files with Host.WaitFor and expect Dispose to
 * write what is still queued. xUnit builds a new instance per test, so every test gets a fresh
 * temporary folder from the field initializer and loses it in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using caltatra.DevTools.DataStructures;
using caltatra.DevTools.HostControl;
using caltatra.DevTools.HostControl.Settings;
using caltatra.DevTools.Logging;
using Xunit;

namespace caltatra.DevTools.Tests
{
	/// <summary>
	/// What the host tests share: temp folders, waiting, an MSS receiver on 127.0.0.1.
	/// </summary>
	static class Host
	{
		public static string NewFolder()
		{
			// A GUID in N format gives 32 hex digits with no hyphens; the trailing slash lets
			// tests append file names to the folder directly.
			string path = Path.Combine(Path.GetTempPath(), "devtools_" + Guid.NewGuid().ToString("N")) + "/";
			Directory.CreateDirectory(path);
			return path;
		}

		/// <summary>
		/// Polls every 5 ms until the condition holds or the deadline passes. An IOException counts
		/// as not yet, while any other exception ends the wait.
		/// </summary>
		public static bool WaitFor(Func<bool> _condition, int _timeout_ms = 3000)
		{
			DateTime end = DateTime.Now.AddMilliseconds(_timeout_ms);
			while (true)
			{
				try
				{
					if (_condition())
						return true;
				}
				catch (IOException)
				{
					// a file the logger is writing
				}
				if (DateTime.Now > end)
					return false;
				Thread.Sleep(5);
			}
		}

		public static GeneralProgramInformation Info()
		{
			// Fixed values let the text-file test check the start-time line exactly.
			return new GeneralProgramInformation("caltatra", "DevToolsTest", "1.2", new DateTime(2026, 1, 2, 3, 4, 5), "2026-01-01");
		}

		/// <summary>The next MSS message on the client, with its source; null after the timeout.</summary>
		public static MssUdpMessage Receive(UdpClient _client, out IPEndPoint _source, int _timeout_ms = 3000)
		{
			_source = new IPEndPoint(IPAddress.Any, 0);
			// The timeout is set on the socket on each call, and a timeout or any other socket
			// error becomes null.
			_client.Client.ReceiveTimeout = _timeout_ms;
			try
			{
				return MssUdpMessage.FromPacketString(Converter.ASCII.FromByteArray(_client.Receive(ref _source)));
			}
			catch (SocketException)
			{
				return null;
			}
		}

		public static MssUdpMessage Receive(UdpClient _client, int _timeout_ms = 3000)
		{
			IPEndPoint source;
			return Receive(_client, out source, _timeout_ms);
		}
	}

	/// <summary>
	/// Sharing the Host collection with HostControlTests keeps xUnit from running the two classes
	/// in parallel.
	/// </summary>
	[Collection("Host")]
	public class LoggingTests : IDisposable
	{
		private string m_folder = Host.NewFolder();

		public void Dispose()
		{
			Directory.Delete(m_folder, true);
		}

		private TextFileLoggingSettings TextSettings()
		{
			TextFileLoggingSettings settings = new TextFileLoggingSettings();
			settings.Enabled = true;
			settings.LoggingPath = m_folder;
			settings.ThreadIdleTime_ms = 20;
			settings.FileNameStringFormat = "run_{0}";
			// The file name is FileNameStringFormat with the time, in
			// FileNameDateTimeStringFormat, in place of {0}, followed by the extension. The
			// milliseconds keep successive files apart.
			settings.FileNameDateTimeStringFormat = "HHmmss_fff";
			settings.FileExtension = ".log";
			return settings;
		}

		private XmlLoggingSettings XmlSettings()
		{
			XmlLoggingSettings settings = new XmlLoggingSettings();
			settings.Enabled = true;
			settings.LoggingPath = m_folder;
			settings.ThreadIdleTime_ms = 20;
			settings.FileNameDateTimeStringFormat = "HHmmss_fff";
			settings.DocumentName = "ScanLog";
			return settings;
		}

		private string[] Files()
		{
			// Subfolders are searched too, and because the HHmmss_fff names grow with time,
			// sorting puts files in creation order.
			string[] files = Directory.GetFiles(m_folder, "*", SearchOption.AllDirectories);
			Array.Sort(files);
			return files;
		}

		// adds a line and waits until the logger has written it
		private void Write(caltatra.DevTools.HostControl.TextFileLogger _logger, string _line)
		{
			_logger.AddLine(_line);
			Assert.True(Host.WaitFor(() => Array.Exists(Files(), f => File.ReadAllText(f).Contains(_line))));
		}

		[Fact]
		public void TextLinesLandUnderGeneralInfoAndHeader()
		{
			TextFileLoggingSettings settings = TextSettings();
			settings.FileNameDateTimeStringFormat = "yyyyMMdd";
			settings.FileHeader = "Time;Text";
			caltatra.DevTools.HostControl.TextFileLogger logger = new caltatra.DevTools.HostControl.TextFileLogger(settings, true);
			logger.GeneralInfo = Host.Info();
			logger.AddLine("first");
			logger.AddLine("second");
			// Nothing is waited for, so Dispose must write the queued lines before it returns.
			logger.Dispose();

			// With yyyyMMdd the name is today's date. The general information takes the lines
			// before the header at index 9, and the two added lines follow at 10 and 11.
			string[] lines = File.ReadAllLines(m_folder + "run_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
			Assert.Equal("Company: caltatra", lines[0]);
			Assert.Equal("SW StartTime: 2026-01-02 03:04:05", lines[4]);
			Assert.Equal("Time;Text|first|second", string.Join("|", lines, 9, 3));
			Assert.Equal(12, lines.Length);
		}

		[Fact]
		public void TextNewFileStartsPastMaxLengthAndMaxDuration()
		{
			TextFileLoggingSettings settings = TextSettings();
			settings.File_MAXLENGTH = 60;
			settings.FileMaxDuration = TimeSpan.FromSeconds(1);
			caltatra.DevTools.HostControl.TextFileLogger logger = new caltatra.DevTools.HostControl.TextFileLogger(settings, true);
			// Sizes include CRLF: 42 bytes, then 7 more for 49, which is below 60. The 42-byte b
			// line would make 91, so it starts the second file and is alone there.
			Write(logger, new string('a', 40));
			Write(logger, "short");
			Assert.Single(Files());
			Write(logger, new string('b', 40));
			Assert.Equal(2, Files().Length);
			// Once FileMaxDuration of 1 s has passed, the next line starts a third file even
			// though the second, at 42 bytes, is under the length limit.
			Thread.Sleep(1000);
			Write(logger, "late");
			logger.Dispose();

			string[] files = Files();
			Assert.Equal(3, files.Length);
			Assert.Equal(new string('b', 40) + "\r\n", File.ReadAllText(files[1]));
			Assert.Equal("late\r\n", File.ReadAllText(files[2]));
		}

		[Fact]
		public void TextFolderNewEachDayMakesDayFolder()
		{
			TextFileLoggingSettings settings = TextSettings();
			settings.FolderNewEachDay = true;
			caltatra.DevTools.HostControl.TextFileLogger logger = new caltatra.DevTools.HostControl.TextFileLogger(settings, true);
			logger.AddLine("day");
			logger.Dispose();

			// FolderNewEachDay puts the file in a subfolder named by today's date as yyyy_MM_dd.
			Assert.Equal(Path.Combine(m_folder, DateTime.Now.ToString("yyyy_MM_dd")), Path.GetDirectoryName(Files()[0]));
		}

		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void TextFolderFullDropsOldestOrStopsWriting(bool _overwrite)
		{
			TextFileLoggingSettings settings = TextSettings();
			// Each 41-character line with CRLF is 43 bytes and, past the 10-byte file limit, gets
			// its own file. Three files make 129 of the 130 bytes allowed, so a fourth does not
			// fit.
			settings.File_MAXLENGTH = 10;
			settings.Folder_MAXSIZE = 130;
			settings.Folder_OverwriteWhenFull = _overwrite;
			caltatra.DevTools.HostControl.TextFileLogger logger = new caltatra.DevTools.HostControl.TextFileLogger(settings, true);
			Write(logger, "1" + new string('.', 40));
			Write(logger, "2" + new string('.', 40));
			Write(logger, "3" + new string('.', 40));
			if (_overwrite)
				Write(logger, "4" + new string('.', 40));
			else
				logger.AddLine("4");
			logger.Dispose();

			string[] files = Files();
			Assert.Equal(3, files.Length);
			Assert.StartsWith(_overwrite ? "2" : "1", File.ReadAllText(files[0]));
			Assert.StartsWith("3", File.ReadAllText(files[_overwrite ? 1 : 2]));
		}

		[Fact]
		public void DisabledFileLoggersWriteNothing()
		{
			TextFileLoggingSettings text = TextSettings();
			text.Enabled = false;
			caltatra.DevTools.HostControl.TextFileLogger textLogger = new caltatra.DevTools.HostControl.TextFileLogger(text, true);
			textLogger.AddLine("line");
			XmlLoggingSettings xml = XmlSettings();
			xml.Enabled = false;
			caltatra.DevTools.HostControl.XmlFileLogger xmlLogger = new caltatra.DevTools.HostControl.XmlFileLogger(xml, true);
			xmlLogger.StartElement("Scan");
			xmlLogger.AddObject(new RemoteHostToSend());
			// The pause gives the 20 ms logger threads time to write if they would.
			Thread.Sleep(100);
			textLogger.Dispose();
			xmlLogger.Dispose();

			Assert.Empty(Files());
		}

		[Fact]
		public void XmlObjectsLandInWellFormedDocument()
		{
			caltatra.DevTools.HostControl.XmlFileLogger logger = new caltatra.DevTools.HostControl.XmlFileLogger(XmlSettings(), true);
			logger.GeneralInfo = Host.Info();
			// Each StartElement opens a section under the root that later objects go into.
			// Starting Detect closes Scan, so both are children of ScanLog.
			logger.StartElement("Scan");
			logger.AddObject(new RemoteHostToSend());
			logger.AddObject(new PCanSettings.AddressSkip(0x50, 0x60));
			logger.StartElement("Detect");
			logger.AddObject(new RemoteHostToSend());
			logger.Dispose();

			XmlDocument doc = new XmlDocument();
			doc.Load(Files()[0]);
			Assert.Equal("ScanLog", doc.DocumentElement.Name);
			Assert.Equal("DevToolsTest", doc.SelectSingleNode("/ScanLog/GeneralProgramInformation/SW_Name").InnerText);
			// Objects are written under their type name with their properties: a default
			// RemoteHostToSend has Port 11001, and the skip end 0x60 appears as 60.
			Assert.Equal("11001", doc.SelectSingleNode("/ScanLog/Scan/RemoteHostToSend/Port").InnerText);
			Assert.Equal("60", doc.SelectSingleNode("/ScanLog/Scan/AddressSkip/LastToSkip_HEX").InnerText);
			Assert.Equal(1, doc.SelectNodes("/ScanLog/Detect/RemoteHostToSend").Count);
		}

		[Fact]
		public void XmlNewFileStartsPastMaxLengthWithElementOpenAgain()
		{
			XmlLoggingSettings settings = XmlSettings();
			// With 200 bytes as the limit, the first object fits and the second starts a new file.
			// That file opens the root and the Scan element again, so each file is a complete
			// document with one object.
			settings.File_MAXLENGTH = 200;
			caltatra.DevTools.HostControl.XmlFileLogger logger = new caltatra.DevTools.HostControl.XmlFileLogger(settings, true);
			logger.StartElement("Scan");
			logger.AddObject(new RemoteHostToSend());
			Assert.True(Host.WaitFor(() => Files().Length == 1 && File.ReadAllText(Files()[0]).Contains("11001")));
			logger.AddObject(new RemoteHostToSend());
			// written by the thread's next round, not by Dispose at once, so the file name (HHmmss_fff) differs
			Assert.True(Host.WaitFor(() => Files().Length == 2));
			logger.Dispose();

			string[] files = Files();
			Assert.Equal(2, files.Length);
			foreach (string file in files)
			{
				XmlDocument doc = new XmlDocument();
				doc.Load(file);
				Assert.Equal(1, doc.SelectNodes("/ScanLog/Scan/RemoteHostToSend").Count);
			}
		}

		[Fact]
		public void UdpMssStringsReachReceiverFromLocalPort()
		{
			using (UdpClient receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 47212)))
			{
				UdpLoggingSettings settings = new UdpLoggingSettings();
				settings.Enabled = true;
				settings.LocalPort = 47211;
				settings.ThreadIdleTime_ms = 20;
				RemoteHostToSend host = new RemoteHostToSend();
				host.Port = 47212;
				settings.RemoteHostList.Add(host);
				caltatra.DevTools.HostControl.UdpLogger logger = new caltatra.DevTools.HostControl.UdpLogger(settings, true);
				logger.AddMssString("DETECT_START", "a;b");
				// SetGeneralInfo sends nine SYS messages after the queued string, with the address
				// as eight hex digits, SW Name first and OS Version last.
				logger.SetGeneralInfo(0x1100, Host.Info());

				IPEndPoint source;
				MssUdpMessage message = Host.Receive(receiver, out source);
				// Packets must leave from LocalPort 47211, and the message header repeats it along
				// with the target port.
				Assert.Equal(47211, source.Port);
				Assert.Equal(47211, message.SenderPort);
				Assert.Equal(47212, message.TargetPort);
				Assert.Equal("DETECT_START", message.CmdStr);
				Assert.Equal("a;b", message.UDP_DataStr);
				List<string> sys = new List<string>();
				for (int i = 0; i < 9; i++)
				{
					message = Host.Receive(receiver);
					sys.Add(message.CmdStr + "=" + message.UDP_DataStr);
				}
				Assert.Equal("SYS: SW Name=00001100,DevToolsTest", sys[0]);
				Assert.Equal("SYS: OS Version=00001100," + Environment.OSVersion.Version, sys[8]);
				logger.Dispose();
			}
		}
	}
}
