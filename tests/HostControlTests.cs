/*
 * Exercises the host-side services on the machine running the tests. The process logger writes to
 * a WinForms TextBox and over UDP to a loopback receiver. The UDP listener answers SYS commands
 * and hands other commands to a handler. LED switching is read back through the native GPIO
 * library, memory load is compared with /proc/meminfo, and the static stopwatches are timed. UDP
 * replies are read with Host.Receive, and delayed states are polled with Host.WaitFor.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using caltatra.DevTools.Communication.PCanBusControl;
using caltatra.DevTools.Converter;
using caltatra.DevTools.DataStructures;
using caltatra.DevTools.HostControl;
using caltatra.DevTools.HostControl.Settings;
using caltatra.DevTools.Logging;
using Xunit;

namespace caltatra.DevTools.Tests
{
	[Collection("Host")]
	public class HostControlTests
	{
		// the pins as the GPIO stand-in holds them
		[DllImport("drvlib_app.dll")] static extern IntPtr GPIO_AllocSpace();
		[DllImport("drvlib_app.dll")] static extern bool GPIO_Get_Pin(IntPtr _regs, byte _pin);

		/// <summary>
		/// Casts the LED enum straight to a byte, so its value is the pin number read. The tests
		/// poll it with Host.WaitFor because they treat LED changes as arriving later.
		/// </summary>
		internal static bool Pin(LEDControl.LEDs _led)
		{
			return GPIO_Get_Pin(GPIO_AllocSpace(), (byte)_led);
		}

		/// <summary>
		/// Builds settings with screen and UDP output on, local timestamps and the red LED as
		/// logging LED. UDP goes from _udpPort to one remote host at _receiverPort, polled every 20
		/// ms; each test turns parts off afterwards.
		/// </summary>
		private static PCanLoggingSettings ProcessSettings(int _udpPort, int _receiverPort)
		{
			PCanLoggingSettings settings = new PCanLoggingSettings();
			settings.TimestampUtcEnabled = false;
			settings.LoggingLED = LEDControl.LEDs.LEDRed;
			settings.LogScreenSettings.Enabled = true;
			settings.LogUdpSettings.Enabled = true;
			settings.LogUdpSettings.LocalPort = _udpPort;
			settings.LogUdpSettings.ThreadIdleTime_ms = 20;
			RemoteHostToSend host = new RemoteHostToSend();
			host.Port = _receiverPort;
			settings.LogUdpSettings.RemoteHostList.Add(host);
			return settings;
		}

		/// <summary>
		/// Joins a hex-coded head and ASCII text into one payload, sized on one byte per character:
		/// Bytes("00010401", "A~E005") gives 4 + 6 = 10 bytes.
		/// </summary>
		private static byte[] Bytes(string _head, string _ascii)
		{
			byte[] head = HEXString.ToByteArray(_head);
			byte[] all = new byte[head.Length + _ascii.Length];
			head.CopyTo(all, 0);
			ASCII.ToByteArray(_ascii).CopyTo(all, head.Length);
			return all;
		}

		[Fact]
		public void ProcessLoggerPutsLinesOnScreenAndMssStringsOnUdp()
		{
			using (UdpClient receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 47232)))
			{
				PCanProcessLogger logger = new PCanProcessLogger(ProcessSettings(47231, 47232));
				TextBox box = new TextBox();
				logger.SetGeneralInformation(0x01100100, Host.Info());
				logger.SetScreenTextBox(box);
				// Setting the box writes the general information at once, each line led by CRLF,
				// which is why the text begins with an empty line.
				Assert.StartsWith("\r\nCompany: caltatra\r\nSW Name: DevToolsTest", box.Text);

				logger.LogEvent(EventNames.DETECT_START, "start");
				logger.LogEvent(EventNames.HEARTBEAT, "beat");
				logger.LogEvent(EventNames.STARTUP, "up");
				// Each name is padded to 16 characters, the width every name field in these tests
				// has.
				string names = "Module 5".PadRight(16) + "Hall".PadRight(16);
				string pbcHex = "0001013930000102030405005001" + "000103393000010203040500520205" + HEXString.FromByteArray(ASCII.ToByteArray(names));
				PCanBusPbcInformationEventArgs pbcArgs = new PCanBusPbcInformationEventArgs(0x00001200, HEXString.ToByteArray(pbcHex));
				logger.LogSuccess(EventNames.DETECT_PBC, pbcArgs);
				string reader = "0" + "Reader 1".PadRight(16) + "Gate 2".PadRight(16);
				logger.LogSuccess(EventNames.DETECT_READER, new PCanBusReaderInformationEventArgs(0x00001300, Bytes("0001023930000102030405005202", reader)));
				logger.LogSuccess(EventNames.SCAN, new PCanBusScanInformationEventArgs(0x00001400, Bytes("00010401", "A~E004~21.5|B~3000|")));
				logger.LogFail(EventNames.SCAN, null);

				string[] lines = box.Text.Split(new string[] { "\r\n" }, StringSplitOptions.None);
				// The split yields one empty piece before the first CRLF, nine general-information
				// lines and seven log lines from index 10. STARTUP and the failed scan add no
				// line, and HEARTBEAT shows the SCANNING banner.
				Assert.Equal(9 + 1 + 7, lines.Length);
				Assert.EndsWith(" -> ===================== DETECTING =====================", lines[10]);
				Assert.EndsWith(" -> ===================== SCANNING =====================", lines[11]);
				Assert.EndsWith(" ->\t12\tPBC", lines[12]);
				Assert.EndsWith(" ->\t13\tReader", lines[13]);
				// The scan text is split at '|' and '~'. Type A shows as HF with its ID, its value
				// 21.5 goes on a line of its own, and type B shows as UHF.
				Assert.EndsWith(" ->\t\t HF E004", lines[14]);
				Assert.Equal("\t\t\t\t\t 21.5|\t\t\t\t UHF 3000", lines[15] + "|" + lines[16]);
				Assert.Equal(0x00001205u, pbcArgs.ModuleInfoList[0].PCanAddress);

				// On UDP each event becomes command=data in call order, with event names mapped to
				// MSS commands. Device data is the address as eight hex digits, a comma and the
				// payload in hex. Scan data is "1/" and the scan text without its final '|'.
				string[] expected = {
					"DETECT_START=start", "HOST_HEARTBEAT=beat", "HOST_STARTUP=up",
					"PBC_DETECT=00001200," + pbcHex,
					"READER_DETECT=00001300,0001023930000102030405005202" + HEXString.FromByteArray(ASCII.ToByteArray(reader)),
					"SCAN=00001400,1/A~E004~21.5|B~3000" };
				foreach (string line in expected)
				{
					MssUdpMessage message = Host.Receive(receiver);
					Assert.Equal(line, message.CmdStr + "=" + message.UDP_DataStr);
				}

				// After Dispose neither output changes: the box keeps its text and nothing arrives
				// within 300 ms, which also shows the LogFail above sent nothing.
				logger.Dispose();
				string text = box.Text;
				logger.LogEvent(EventNames.DETECT_START, "after");
				logger.LogSuccess(EventNames.SCAN, new PCanBusScanInformationEventArgs(0x00001400, Bytes("00010401", "A~E005")));
				Assert.Equal(text, box.Text);
				Assert.Null(Host.Receive(receiver, 300));
			}
		}

		[Fact]
		public void ScreenIsClearedPastMaxTextLengthAndLastLineTopPutsLineFirst()
		{
			PCanLoggingSettings settings = ProcessSettings(47241, 47242);
			settings.LogUdpSettings.Enabled = false;
			settings.LogScreenSettings.MaxTextLength = 400;
			settings.LogScreenSettings.LastLineTop = true;
			PCanProcessLogger logger = new PCanProcessLogger(settings);
			TextBox box = new TextBox();
			logger.SetGeneralInformation(0x01100100, Host.Info());
			logger.SetScreenTextBox(box);
			logger.LogEvent(EventNames.DETECT_START, null);
			// LastLineTop puts each new line first, so the text starts with the newest line's
			// local date.
			Assert.StartsWith(DateTime.Now.ToString("yyyy-MM-dd"), box.Text);
			// Logs until the text passes MaxTextLength 400, at most 40 times.
			for (int i = 0; i < 40 && box.Text.Length <= 400; i++)
				logger.LogEvent(EventNames.DETECT_START, null);

			// The next line past the limit clears the box. Only the general information and the
			// SCANNING banner, now on the top line, remain, and every DETECTING line is gone.
			logger.LogEvent(EventNames.HEARTBEAT, null);
			Assert.EndsWith(" -> ===================== SCANNING =====================", box.Text.Split('\r')[0]);
			Assert.DoesNotContain("DETECTING", box.Text);
			Assert.Contains("\r\nCompany: caltatra\r\n", box.Text);
			logger.Dispose();
		}

		[Fact]
		public void ProcessLoggerLedSettingsReachLedControl()
		{
			PCanLoggingSettings settings = ProcessSettings(47251, 47252);
			settings.LogUdpSettings.Enabled = false;
			settings.LogScreenSettings.Enabled = false;
			settings.DetectLED_OnDeviceDetectedEnabled = true;
			settings.ScanLED_BlinkNextDeviceEnabled = true;
			PCanProcessLogger logger = new PCanProcessLogger(settings);
			PCanBusReaderInformationEventArgs reader = new PCanBusReaderInformationEventArgs(0x00001300, Bytes("0001023930000102030405005202", "0"));

			// With LoggingLED red, a detected reader turns the red pin on and a failed detection
			// turns it off; SCAN_NEXTDEVICE then blinks it on and off.
			logger.LogSuccess(EventNames.DETECT_READER, reader);
			Assert.True(Host.WaitFor(() => Pin(LEDControl.LEDs.LEDRed)));
			logger.LogFail(EventNames.DETECT_READER, reader);
			Assert.True(Host.WaitFor(() => !Pin(LEDControl.LEDs.LEDRed)));
			logger.LogSuccess(EventNames.SCAN_NEXTDEVICE, null);
			Assert.True(Host.WaitFor(() => Pin(LEDControl.LEDs.LEDRed)));
			Assert.True(Host.WaitFor(() => !Pin(LEDControl.LEDs.LEDRed)));
			logger.LogSuccess(EventNames.SCAN, null);
			// A successful scan must not switch the LED, and the pause gives a delayed switch time
			// to show before the pin is read.
			Thread.Sleep(100);
			Assert.False(Pin(LEDControl.LEDs.LEDRed));
			logger.Dispose();
		}

		[Fact]
		public void UdpListenerAnswersSysCommandsAndHandsOthersToHandler()
		{
			// The checker is started first so the SYS HOST MEMORY answer carries a real load.
			MemoryStatusChecker.Initialize();
			UdpListenerSettings settings = new UdpListenerSettings();
			settings.Enabled = true;
			settings.LocalPort = 47261;
			settings.ThreadIdleTime_ms = 20;
			// 0x0000ABCD is the address the listener puts, as eight hex digits, ahead of each SYS
			// answer's data.
			UdpListener listener = new UdpListener(settings, 0x0000ABCD);
			// The handler returns command/data pairs in one array, or null for no answer. BUS_CMD
			// with 0011;22 gives ANSWER=BUS_CMD:0011;22 and then DONE with empty data.
			listener.MssUdpMessageReceived += (_cmd, _data) => _cmd == "NONE" ? null : new string[] { "ANSWER", _cmd + ":" + _data, "DONE", "" };
			using (UdpClient client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 47262)))
			{
				Action<string, string> send = (_cmd, _data) =>
				{
					byte[] packet = ASCII.ToByteArray(new MssUdpMessage("127.0.0.1", "127.0.0.1", 47262, 47261, _cmd, _data, DateTime.Now).ToPacketString());
					client.Send(packet, packet.Length, "127.0.0.1", 47261);
				};
				Func<string> receive = () =>
				{
					IPEndPoint source;
					MssUdpMessage message = Host.Receive(client, out source);
					Assert.Equal(47261, source.Port);
					Assert.Equal(47261, message.SenderPort);
					Assert.Equal(47262, message.TargetPort);
					return message.CmdStr + "=" + message.UDP_DataStr;
				};

				send("SYS OS", "");
				Assert.Equal("SYS: CR Version=0000ABCD," + Environment.Version, receive());
				Assert.Equal("SYS: OS Platform=0000ABCD," + Environment.OSVersion.Platform, receive());
				Assert.Equal("SYS: OS Version=0000ABCD," + Environment.OSVersion.Version, receive());
				Assert.True(Host.WaitFor(() => MemoryStatusChecker.CheckActive && MemoryStatusChecker.MemoryLoad > 0));
				send("SYS HOST MEMORY", "");
				// MemoryLoad is read again after the reply arrives, so the test assumes the load
				// did not change in between.
				Assert.Equal("SYS: HOST MEMORY=0000ABCD,Program Memory available: YES. Program Memory used: " + MemoryStatusChecker.MemoryLoad + "%", receive());
				// Two raw bytes that are no MSS packet, and a command the handler declines, must
				// both go unanswered, so the next reply is the BUS_CMD answer.
				client.Send(new byte[] { 0x41, 0x42 }, 2, "127.0.0.1", 47261);
				send("NONE", "x");
				send("BUS_CMD", "0011;22");
				Assert.Equal("ANSWER=BUS_CMD:0011;22", receive());
				Assert.Equal("DONE=", receive());
				Assert.Null(Host.Receive(client, 200));
			}
			listener.Dispose();
			MemoryStatusChecker.Dispose();
			// the disposed listener has let go of its port: an exclusive bind (Mono shares ports by default) succeeds
			using (UdpClient next = new UdpClient(AddressFamily.InterNetwork))
			{
				next.ExclusiveAddressUse = true;
				next.Client.Bind(new IPEndPoint(IPAddress.Any, 47261));
			}
		}

		[Fact]
		public void LedCallsReachGpioInOrder()
		{
			LEDControl.LEDs green = LEDControl.LEDs.LEDGreen;
			LEDControl.TurnLEDon(green);
			Assert.True(Host.WaitFor(() => Pin(green)));
			LEDControl.TurnLEDoff(green);
			Assert.True(Host.WaitFor(() => !Pin(green)));
			// The delayed calls switch the pin only after the given 150 ms; the lower bound of 140
			// ms leaves 10 ms slack.
			DateTime start = DateTime.Now;
			LEDControl.TurnLEDon(green, TimeSpan.FromMilliseconds(150));
			Assert.True(Host.WaitFor(() => Pin(green)));
			Assert.InRange((DateTime.Now - start).TotalMilliseconds, 140, 1000);
			start = DateTime.Now;
			LEDControl.TurnLEDoff(green, TimeSpan.FromMilliseconds(150));
			Assert.True(Host.WaitFor(() => !Pin(green)));
			Assert.InRange((DateTime.Now - start).TotalMilliseconds, 140, 1000);
			LEDControl.ToggleLED(green);
			Assert.True(Host.WaitFor(() => Pin(green)));
			LEDControl.ToggleLED(green);
			Assert.True(Host.WaitFor(() => !Pin(green)));

			// BlinkLED keeps the pin on for at least 150 ms, while BlinkLEDFast must turn it off
			// between 50 and 180 ms after it came on.
			LEDControl.BlinkLED(green);
			Assert.True(Host.WaitFor(() => Pin(green)));
			start = DateTime.Now;
			Assert.True(Host.WaitFor(() => !Pin(green)));
			Assert.InRange((DateTime.Now - start).TotalMilliseconds, 150, 1000);
			LEDControl.BlinkLEDFast(green);
			Assert.True(Host.WaitFor(() => Pin(green)));
			start = DateTime.Now;
			Assert.True(Host.WaitFor(() => !Pin(green)));
			Assert.InRange((DateTime.Now - start).TotalMilliseconds, 50, 180);

			// after FreeGPIO the next call sets both pins up again, off, before it switches one
			LEDControl.TurnLEDon(LEDControl.LEDs.LEDRed);
			Assert.True(Host.WaitFor(() => Pin(LEDControl.LEDs.LEDRed)));
			Assert.True(LEDControl.FreeGPIO());
			LEDControl.ToggleLED(green);
			Assert.True(Host.WaitFor(() => Pin(green)));
			Assert.False(Pin(LEDControl.LEDs.LEDRed));
			LEDControl.TurnLEDoff(green);
			Assert.True(Host.WaitFor(() => !Pin(green)));
		}

		[Fact]
		public void MemoryStatusComesFromTheMachine()
		{
			// Setting 80 and then 5 must leave 25, so the value 5 is not kept as given.
			MemoryStatusChecker.LowerPercentage = 80;
			MemoryStatusChecker.LowerPercentage = 5;
			Assert.Equal(25, MemoryStatusChecker.LowerPercentage);
			// An idle time of 500 ms likewise reads back as 2000.
			MemoryStatusChecker.ThreadIdleTime_ms = 500;
			Assert.Equal(2000, MemoryStatusChecker.ThreadIdleTime_ms);

			Assert.True(MemoryStatusChecker.Initialize());
			Assert.True(Host.WaitFor(() => MemoryStatusChecker.CheckActive && MemoryStatusChecker.MemoryLoad > 0));
			double total = 0, available = 0;
			foreach (string line in File.ReadAllLines("/proc/meminfo"))
			{
				// A line such as "MemTotal:  8000000 kB" splits on spaces and the colon into name,
				// number and unit.
				string[] parts = line.Split(new char[] { ' ', ':' }, StringSplitOptions.RemoveEmptyEntries);
				if (parts[0] == "MemTotal")
					total = double.Parse(parts[1]);
				if (parts[0] == "MemAvailable")
					available = double.Parse(parts[1]);
			}
			// The used share in percent: 8000000 kB total with 2000000 kB available gives 75.
			double load = (total - available) * 100 / total;
			Assert.InRange(MemoryStatusChecker.MemoryLoad, load - 3, load + 3);
			// Memory must count as available up to a load of 75 %.
			Assert.Equal(load <= 75, MemoryStatusChecker.IsMemoryAvailable);
			MemoryStatusChecker.Dispose();
		}

		[Fact]
		public void StopWatchMeasuresASleep()
		{
			// Reset clears any Extended clocks another test has left.
			StopWatch.Extended.Reset();
			StopWatch.Start();
			Thread.Sleep(200);
			// Stop returns seconds, here 0.19 to 0.4 for a 200 ms sleep.
			Assert.InRange(StopWatch.Stop(), 0.19, 0.4);
		}

		[Fact]
		public void StopWatchExtendedKeepsSeveralClocks()
		{
			StopWatch.Extended.Reset();
			// Start(true) adds a clock and returns its index: 0, then 1.
			int first = StopWatch.Extended.Start(true);
			Thread.Sleep(100);
			int second = StopWatch.Extended.Start(true);
			Thread.Sleep(100);
			Assert.Equal(1, second);
			// ActualDuration reads a clock still running; the first one has run through both
			// sleeps, about 200 ms.
			Assert.InRange(StopWatch.Extended.ActualDuration(first, StopWatch.Extended.TimerFormat.MILLISECOND), 190, 400);
			StopWatch.Extended.Stop(first);
			StopWatch.Extended.Stop(second);

			// Duration without a format is in seconds, and the other formats scale it. For example
			// 0.1 s is 100000 µs, 100 ms, 0.1/60 min and 0.1/3600 h, compared to 3, 6 or 9 decimal
			// places.
			double seconds = StopWatch.Extended.Duration(second);
			Assert.InRange(seconds, 0.09, 0.3);
			Assert.Equal(seconds * 1E6, StopWatch.Extended.Duration(second, StopWatch.Extended.TimerFormat.MICROSECOND), 3);
			Assert.Equal(seconds * 1000, StopWatch.Extended.Duration(second, StopWatch.Extended.TimerFormat.MILLISECOND), 6);
			Assert.Equal(seconds / 60, StopWatch.Extended.Duration(second, StopWatch.Extended.TimerFormat.MINUTE), 9);
			Assert.Equal(seconds / 3600, StopWatch.Extended.Duration(second, StopWatch.Extended.TimerFormat.HOUR), 9);
			Assert.InRange(StopWatch.Extended.StopAndShow(first, StopWatch.Extended.TimerFormat.MILLISECOND), 190, 400);
			Assert.InRange(StopWatch.Extended.Duration(0), 0.09, 0.3);
			StopWatch.Extended.Reset();
			// With no clocks left after Reset, Duration() with no index throws
			// ArgumentOutOfRangeException.
			Assert.Throws<ArgumentOutOfRangeException>(() => StopWatch.Extended.Duration());
			StopWatch.Extended.Start(true);
			StopWatch.Extended.Start(true);
			// Start() without the flag returns 0 here, not 2.
			Assert.Equal(0, StopWatch.Extended.Start());
			StopWatch.Extended.Reset();
		}
	}
}
