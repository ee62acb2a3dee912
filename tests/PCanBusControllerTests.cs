/*
 * Runs PCanBusController end to end. Each test starts a socat pty under its own COM name and
 * builds the controller on it, with UDP logging to a loopback socket and a UDP listener on a free
 * port. The tests then drive detection, scanning, restarts, port loss and UDP commands. Events and
 * logged messages from other threads are collected into locked lists and checked by polling with
 * Until, and actions that must run on the bus thread go through OnBusThread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using caltatra.DevTools.Communication.PCanBusControl;
using caltatra.DevTools.Communication.Protocols;
using caltatra.DevTools.Communication.ReaderCheck;
using caltatra.DevTools.Converter;
using caltatra.DevTools.DataStructures;
using caltatra.DevTools.HostControl;
using caltatra.DevTools.HostControl.Settings;
using caltatra.DevTools.Logging;
using caltatra.DevTools.Serializer;
using Xunit;

namespace caltatra.DevTools.Tests
{
	/// <summary>
	/// PCanBusController as the example host (example/) runs it, against the device stand-in playing
	/// the bus of stubs/devices.txt (a PBC at 0100 with modules 0101 and 0102, readers at 0200 and
	/// 0300) on a pty made by socat and named as the controller's COM port in the working folder.
	/// Its UDP log comes to this test on 127.0.0.1. Needs stubs/ptyshim in LD_PRELOAD (build.sh).
	/// </summary>
	public class PCanBusControllerTests : IDisposable
	{
		private static readonly string Root = FindRoot();
		/// <summary>
		/// Reader addresses in the order detection reports them: the modules 0x101 and 0x102 of the
		/// PBC at 0x100, then 0x200 and 0x300.
		/// </summary>
		private static readonly uint[] Readers = { 0x101, 0x102, 0x200, 0x300 };

		/// <summary>
		/// Keyed by COM name, so Dispose can end every bus a test started, even after Start
		/// replaced the controller.
		/// </summary>
		private readonly Dictionary<string, Process> m_buses = new Dictionary<string, Process>();
		/// <summary>
		/// Port 0 lets the system pick a free port, and Logging sends the controller's UDP log
		/// here.
		/// </summary>
		private readonly UdpClient m_log = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
		private readonly List<MssUdpMessage> m_logged = new List<MssUdpMessage>();
		/// <summary>
		/// Each CommandResult is kept as "name address result compareOK", for example "DETECT
		/// 0000FF00 3F True".
		/// </summary>
		private readonly List<string> m_results = new List<string>();
		private readonly List<uint> m_pbcs = new List<uint>();
		private readonly List<PCanBusReaderInformationEventArgs> m_readers = new List<PCanBusReaderInformationEventArgs>();
		private readonly List<PCanBusScanInformationEventArgs> m_scans = new List<PCanBusScanInformationEventArgs>();
		private readonly TextBox m_screen = new TextBox();
		private PCanBusController m_controller;
		private int m_listenerPort;

		public PCanBusControllerTests()
		{
			// Collects every logged message until Dispose closes m_log; Receive then throws and
			// the empty catch ends the thread, and as a background thread it never holds the
			// process open.
			new Thread(() =>
			{
				IPEndPoint from = null;
				try { while (true) { MssUdpMessage m = MssUdpMessage.FromPacketString(ASCII.FromByteArray(m_log.Receive(ref from))); lock (m_logged) m_logged.Add(m); } }
				catch { }
			}) { IsBackground = true }.Start();
		}

		public void Dispose()
		{
			// The controller goes first, then every socat, then the log socket that ends the
			// receive thread.
			if (m_controller != null) m_controller.Dispose();
			foreach (KeyValuePair<string, Process> bus in m_buses) KillBus(bus.Key);
			m_log.Close();
		}

		private static string FindRoot()
		{
			string dir = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(dir, "build.sh"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
			return dir;
		}

		private static int FreePort()
		{
			// The port is free when probed and released at once, so another socket could still
			// take it before use.
			using (UdpClient probe = new UdpClient(0)) return ((IPEndPoint)probe.Client.LocalEndPoint).Port;
		}

		/// <summary>
		/// socat makes the pty _com in the working folder with the stand-in in bus mode behind it.
		/// </summary>
		private void StartBus(string _com)
		{
			string link = Path.Combine(Environment.CurrentDirectory, _com);
			// A leftover link is removed so the wait below sees only the new pty. socat links a
			// raw pty without echo to the device program in bus mode.
			File.Delete(link);
			m_buses[_com] = Process.Start(new ProcessStartInfo("socat", "PTY,link=" + link + ",raw,echo=0 \"EXEC:mono "
				+ Root + "/stubs/DeviceStandIn/bin/Debug/net48/DeviceStandIn.exe " + Root + "/stubs/devices.txt bus\"") { UseShellExecute = false });
			// Up to 50 tries of 50 ms, 2.5 s in all, for socat to create the link.
			for (int i = 0; i < 50 && !File.Exists(link); i++) Thread.Sleep(50);
			Assert.True(File.Exists(link), "socat made no pty at " + link);
		}

		/// <summary>
		/// Ends socat: the port's other end goes away, as when the adapter is unplugged.
		/// </summary>
		private void KillBus(string _com)
		{
			// Errors are ignored when the process has already ended, and deleting the link leaves
			// the COM name unresolved.
			try { m_buses[_com].Kill(); m_buses[_com].WaitForExit(2000); } catch { }
			File.Delete(Path.Combine(Environment.CurrentDirectory, _com));
		}

		private static PCanSettings Settings(string _com, int _maxDevices)
		{
			PCanSettings settings = new PCanSettings();
			settings.HostAddress_HEX = "00000000";
			settings.COMport_Name = _com;
			// MaxNumDevices 0 sets no device limit, which the detection and port-failure tests
			// rely on.
			settings.DetectSkip.MaxNumDevices = _maxDevices;
			return settings;
		}

		private PCanLoggingSettings Logging()
		{
			PCanLoggingSettings logging = new PCanLoggingSettings();
			logging.LogScreenSettings.Enabled = true;
			logging.LogUdpSettings.Enabled = true;
			logging.LogUdpSettings.LocalPort = 0;
			logging.LogUdpSettings.ThreadIdleTime_ms = 20;
			logging.LogUdpSettings.RemoteHostList.Add(new RemoteHostToSend { Address = "127.0.0.1", Port = ((IPEndPoint)m_log.Client.LocalEndPoint).Port });
			return logging;
		}

		private UdpListenerSettings Listener()
		{
			return new UdpListenerSettings { Enabled = true, LocalPort = FreePort(), ThreadIdleTime_ms = 20 };
		}

		private void Start(PCanSettings _settings, PCanLoggingSettings _logging, UdpListenerSettings _listener)
		{
			// The bus must exist before the controller is built, since its constructor opens the
			// port and throws when it cannot. Handlers are attached afterwards, before any
			// Initialize starts detection.
			if (m_controller != null) m_controller.Dispose();
			StartBus(_settings.COMport_Name);
			m_listenerPort = _listener.LocalPort;
			m_controller = new PCanBusController(_settings, _logging, _listener);
			m_controller.CommandResult += (s, e, a) => { lock (m_results) m_results.Add(string.Format("{0} {1:X8} {2:X2} {3}", e.OperationName, a, e.Result, e.CompareOK)); };
			m_controller.PbcDetected += (s, e) => { lock (m_pbcs) m_pbcs.Add(e.PCanAddress); };
			m_controller.ReaderDetected += (s, e) => { lock (m_readers) m_readers.Add(e); };
			m_controller.ScanSuccess += (s, e) => { lock (m_scans) m_scans.Add(e); };
		}

		private void Start(string _com, int _maxDevices)
		{
			Start(Settings(_com, _maxDevices), Logging(), Listener());
		}

		/// <summary>
		/// The data of the logged UDP messages with the command.
		/// </summary>
		private List<string> Logged(string _cmd)
		{
			lock (m_logged) return m_logged.Where(m => m != null && m.CmdStr == _cmd).Select(m => m.UDP_DataStr).ToList();
		}

		private int CountAfterLast(string _mark, string _cmd)
		{
			// FindLastIndex gives -1 without the mark, so Skip(0) counts every message. With
			// messages M,H,M,H, mark M and command H, only the last H is counted.
			lock (m_logged) return m_logged.Skip(m_logged.FindLastIndex(m => m.CmdStr == _mark) + 1).Count(m => m.CmdStr == _cmd);
		}

		private List<string> Results(string _start)
		{
			lock (m_results) return m_results.Where(r => r.StartsWith(_start)).ToList();
		}

		private List<uint> Detected()
		{
			// Null arguments, which announce a new scan, are left out.
			lock (m_readers) return m_readers.Where(r => r != null).Select(r => r.PCanAddress).ToList();
		}

		/// <summary>
		/// Runs the action on the bus thread, from a result handler as START_DETECT does: called from
		/// another thread while the lists run, Initialize, SkipDetect and RestartAndInitialize race
		/// with the NEXT_DEVICE handler moving the address.
		/// </summary>
		private void OnBusThread(Action _action)
		{
			ManualResetEvent done = new ManualResetEvent(false);
			PCanBusController.CommandResultEventHandler once = null;
			// The handler removes itself before acting, so the action runs once, from the next
			// command result; the wait fails after 5 s without one.
			once = (s, e, a) => { m_controller.CommandResult -= once; _action(); done.Set(); };
			m_controller.CommandResult += once;
			Assert.True(done.WaitOne(5000));
		}

		/// <summary>
		/// Waits for the condition, pumping the messages the screen log may send to this thread.
		/// </summary>
		private static void Until(Func<bool> _condition, int _ms = 8000)
		{
			Stopwatch watch = Stopwatch.StartNew();
			while (!_condition() && watch.ElapsedMilliseconds < _ms)
			{
				// Application.DoEvents pumps WinForms messages on this thread, and the condition
				// is checked once more after the loop so a late success still passes.
				Application.DoEvents();
				Thread.Sleep(20);
			}
			Assert.True(_condition(), "timed out");
		}

		[Fact]
		public void Startup_LogsHostAndListener_AndThrowsWhenThePortCannotOpen()
		{
			Start("COM61", 4);
			Until(() => Logged("HOST_STARTUP").Count == 1);
			// HOST_STARTUP carries the host address and the listener port.
			Assert.Equal("00000000/" + m_listenerPort, Logged("HOST_STARTUP")[0]);

			m_controller.Dispose();
			m_controller = null;
			Thread.Sleep(300);
			// Turns both LEDs off and waits until both pins read off.
			Action lightsOut = () =>
			{
				LEDControl.TurnLEDoff(LEDControl.LEDs.LEDGreen);
				LEDControl.TurnLEDoff(LEDControl.LEDs.LEDRed);
				Until(() => !HostControlTests.Pin(LEDControl.LEDs.LEDGreen) && !HostControlTests.Pin(LEDControl.LEDs.LEDRed));
			};
			lightsOut();

			// With no COM69 link the port cannot open, so the constructor must throw
			// ArgumentException and log HOST_STARTUP_FAILED with the host address.
			File.Delete(Path.Combine(Environment.CurrentDirectory, "COM69"));
			Assert.Throws<ArgumentException>(() => new PCanBusController(Settings("COM69", 4), Logging(), Listener()));
			Until(() => Logged("HOST_STARTUP_FAILED").Contains("00000000"));
			// the failed start lights both LEDs after 5 s; they are put out again for the LED tests
			Until(() => HostControlTests.Pin(LEDControl.LEDs.LEDGreen) && HostControlTests.Pin(LEDControl.LEDs.LEDRed));
			lightsOut();
		}

		[Fact]
		public void Example_DetectsThePbcItsModulesAndTheReaders_ShowsThemAndScans()
		{
			// The example's settings folder, as BusHostForm loads it; only the ports are this test's.
			string dir = Path.Combine(Root, "example/Settings/");
			PCanSettings pcan;
			PCanLoggingSettings logging;
			UdpListenerSettings listener;
			string error;
			// Each XML file must load, with the error text as the assertion message.
			Assert.True(XML.LoadFromXML(dir + Definitions.SettingsPCanFileName, out pcan, out error), error);
			Assert.True(XML.LoadFromXML(dir + Definitions.SettingsPCanLoggingFileName, out logging, out error), error);
			Assert.True(XML.LoadFromXML(dir + Definitions.SettingsUDPListenerFileName, out listener, out error), error);
			Assert.Equal("COM2", pcan.COMport_Name);
			pcan.COMport_Name = "COM62";
			listener.LocalPort = FreePort();
			// The example's first remote host is pointed at this test's log socket.
			logging.LogUdpSettings.RemoteHostList[0].Port = ((IPEndPoint)m_log.Client.LocalEndPoint).Port;
			Start(pcan, logging, listener);

			GeneralProgramInformation info = new GeneralProgramInformation("caltatra", "BusHost", "1.0.0.0", DateTime.UtcNow, "2026-01-01");
			m_controller.ProcessLogger.SetScreenTextBox(m_screen);
			m_controller.ProcessLogger.SetGeneralInformation(m_controller.LocalPcanAddress, info);
			// SystemInfoLogEnable is on in the example settings, so SetGeneralInfo sends the SYS
			// messages checked below, such as SYS: SW Name.
			Assert.True(logging.LogUdpSettings.SystemInfoLogEnable);
			m_controller.ProcessLogger.LogUdp.SetGeneralInfo(m_controller.LocalPcanAddress, info);
			m_controller.Initialize();

			// MaxNumDevices 4 of the settings: detection ends after the reader at 0300 and scanning starts.
			Until(() => Logged("HOST_HEARTBEAT").Count > 0 && m_screen.Text.Contains("0000ABCD"));
			Assert.Equal(new uint[] { 0x100 }, m_pbcs);
			Assert.Equal(Readers, Detected());
			Assert.Equal(new uint[] { 0x100 }, m_controller.PbcDetectedList.Select(p => p.PCanAddress));
			Assert.Equal(Readers, m_controller.ReaderDetectedList.Select(r => r.PCanAddress));
			Assert.Equal(new[] { "00000000" }, Logged("DETECT_START"));
			Assert.StartsWith("00000100,000101", Logged("PBC_DETECT").Single());
			Assert.Equal(new[] { "00000101", "00000102", "00000200", "00000300" }, Logged("READER_DETECT").Select(d => d.Substring(0, 8)));
			Assert.Contains("00000000,BusHost", Logged("SYS: SW Name"));

			// Each part is searched from where the previous one was found, so they must appear in
			// this order. The screen shows 0x100 as 01 and 0x200 as 02, but 0x101 as 0101.
			string screen = m_screen.Text;
			int at = 0;
			foreach (string part in new[] { "SW Name: BusHost", "DETECTING", ">\t01\tPBC", ">\t0101\tReader", ">\t0102\tReader", ">\t02\tReader", ">\t03\tReader",
				"SCANNING", "HF E0040150A1B2C3D4", "T22.5", "UHF E20034120000000000001234", "HF E0040150DEADBEEF", "HF 0000ABCD" })
			{
				at = screen.IndexOf(part, at);
				Assert.True(at >= 0, part + " missing in order on the screen:\n" + screen);
			}
		}

		[Fact]
		public void Detection_SkipRangesAndMaxDevicesChangeTheWalk()
		{
			PCanSettings settings = Settings("COM63", 0);
			// Skipping 03 to FE with no device limit leaves FF00 as the last address tried.
			settings.DetectSkip.AddressSkipList.Add(new PCanSettings.AddressSkip(0x03, 0xFE));
			Start(settings, Logging(), Listener());
			m_controller.Initialize();
			Until(() => Logged("HOST_HEARTBEAT").Count >= 1);
			// 0300 to FE00 skipped; FF00 is empty: its fail is logged and the walk ends.
			Assert.Equal(new uint[] { 0x101, 0x102, 0x200 }, Detected());
			Assert.Equal(new[] { "DETECT 0000FF00 3F True" }, Results("DETECT 0000FF00"));

			m_controller.SkipDetect_ClearInformation();
			// Now only 02 is skipped and the limit is three readers, so the walk stops at 0300 and
			// never reaches FF00 again.
			m_controller.SkipDetect_AddSkipAddresses(0x02, 0x02);
			m_controller.SkipDetect_SetMaxDevices(3);
			// The list is cleared on the bus thread, so Detected shows only the new walk.
			OnBusThread(() => { lock (m_readers) m_readers.Clear(); m_controller.Initialize(); });
			// A heartbeat after the newest DETECT_START shows the new walk has ended and scanning
			// has begun.
			Until(() => Logged("DETECT_START").Count == 2 && CountAfterLast("DETECT_START", "HOST_HEARTBEAT") >= 1);
			Assert.Equal(new uint[] { 0x101, 0x102, 0x300 }, Detected());
			Assert.Single(Results("DETECT 0000FF00"));

			// a skip range up to FF ends the walk at the end of the PBCs
			m_controller.SkipDetect_ClearInformation();
			m_controller.SkipDetect_AddSkipAddresses(0x03, 0xFF);
			OnBusThread(() => { lock (m_readers) m_readers.Clear(); m_controller.Initialize(); });
			Until(() => Logged("DETECT_START").Count == 3 && CountAfterLast("DETECT_START", "HOST_HEARTBEAT") >= 1);
			Assert.Equal(new uint[] { 0x101, 0x102, 0x200 }, Detected());
		}

		[Fact]
		public void Scanning_ScansEachReaderInTurn_HeartbeatEachRound_AndAtOnceOnSkipDetect()
		{
			Start("COM64", 4);
			m_controller.Initialize();
			Until(() => Logged("HOST_HEARTBEAT").Count >= 3);

			PCanBusScanInformationEventArgs[] scans;
			lock (m_scans) scans = m_scans.Take(8).ToArray();
			// Two rounds of scans visit the readers in detection order.
			Assert.Equal(Readers.Concat(Readers), scans.Select(s => s.PCanAddress));
			// The first reader reports two IDs, and the second of them carries the sensor value
			// T22.5.
			Assert.Equal(new[] { "A~E0040150A1B2C3D4", "L~E0040150A1B2C3D5" }, scans[0].ScanInfos.Select(i => i.ScanType + "~" + i.Id));
			Assert.Equal(new[] { "T22.5" }, scans[0].ScanInfos[1].SensorInfo);
			// SCAN data is the address, a comma, "1/" and the scan entries joined by '|', with a
			// sensor value after a further '~'.
			Assert.Equal(new[] { "00000101,1/A~E0040150A1B2C3D4|L~E0040150A1B2C3D5~T22.5", "00000102,1/B~E20034120000000000001234",
				"00000200,1/A~E0040150DEADBEEF", "00000300,1/L~0000ABCD" }, Logged("SCAN").Take(4));
			string order;
			// These are the first letters of SCAN and HOST_HEARTBEAT messages: a heartbeat opens
			// each round of four scans.
			lock (m_logged) order = string.Concat(m_logged.Where(m => m.CmdStr == "SCAN" || m.CmdStr == "HOST_HEARTBEAT").Select(m => m.CmdStr[0]).Take(11));
			Assert.Equal("HSSSSHSSSSH", order);

			// SkipDetect scans the readers the caller gives, at once; without any it sends heartbeats.
			int count;
			lock (m_scans) count = m_scans.Count;
			OnBusThread(() =>
			{
				m_controller.ReaderDetectedList = new List<PCanBusReaderInformationEventArgs> { m_controller.ReaderDetectedList[2] };
				m_controller.SkipDetect();
			});
			// Scans of the old list may still arrive, so only the last three must come from 0x200.
			Until(() => { lock (m_scans) return m_scans.Count >= count + 4 && m_scans.Skip(m_scans.Count - 3).All(s => s.PCanAddress == 0x200); });

			int heartbeats = Logged("HOST_HEARTBEAT").Count;
			OnBusThread(() =>
			{
				m_controller.ReaderDetectedList = new List<PCanBusReaderInformationEventArgs>();
				m_controller.SkipDetect();
			});
			// An empty list gives one NO READER result, and heartbeats go on.
			Until(() => Results("NO READER - SEND HEARTBEAT").Count == 1 && Logged("HOST_HEARTBEAT").Count >= heartbeats + 2);
		}

		[Fact]
		public void Restart_RestartsEachReaderAndPbc_SkipsASilentOneAfterMaxRestartFail_ThenDetectsAgain()
		{
			Start("COM65", 4);
			m_controller.Initialize();
			Until(() => Logged("HOST_HEARTBEAT").Count >= 1);

			// A 47-byte record, zero except for bytes 1 and 2, for the address 0x900, where no
			// device answers.
			byte[] record = new byte[47];
			record[1] = 1;
			record[2] = 2;
			OnBusThread(() =>
			{
				m_controller.ReaderDetectedList.Add(new PCanBusReaderInformationEventArgs(0x900, record));
				m_controller.RestartAndInitialize();
			});
			// START_DETECT marks the end of the restarts, and the new walk must find the four
			// readers again.
			Until(() => Results("START_DETECT").Count == 1 && m_controller.ReaderDetectedList.Count == 4);

			List<string> restarts = Results("RESTART ");
			// Each known reader and then the PBC at 0x100 is restarted once, with result 00.
			Assert.Equal(Readers.Concat(new uint[] { 0x100 }).Select(a => string.Format("RESTART {0:X8} 00 True", a)), restarts.Where(r => !r.Contains("0900")));
			// The silent 0x900 fails six times and is dropped, so it is missing after the new
			// detection.
			Assert.Equal(Enumerable.Repeat("RESTART 00000900 3F False", 6), restarts.Where(r => r.Contains("0900")));
			Assert.Equal(Readers, m_controller.ReaderDetectedList.Select(r => r.PCanAddress));
			Assert.Equal(2, Logged("DETECT_START").Count);
		}

		[Fact]
		public void PortFailure_RestartsWhileDetecting_AndRestartsTheScanWhileScanning()
		{
			// No MaxNumDevices: after 0300 the walk goes on over empty addresses when the port goes.
			Start("COM66", 0);
			m_controller.Initialize();
			// All four readers are found before the port goes, so the walk is over empty addresses
			// when socat ends.
			Until(() => Detected().Count == 4);
			KillBus("COM66");
			// After the port goes, detection reports result FE, and the first reader is restarted
			// at least twice with it.
			Until(() => Results("DETECT").Any(r => r.EndsWith("FE True")) && Results("RESTART 00000101 FE").Count >= 2);

			Start("COM67", 4);
			m_controller.Initialize();
			Until(() => Logged("HOST_HEARTBEAT").Count >= 2);
			int restarts;
			// The ReaderDetected(null) entries so far, one per scan start.
			lock (m_readers) restarts = m_readers.Count(r => r == null);
			KillBus("COM67");
			// StartScanProcess announces each new scan with ReaderDetected(null) and begins at the first reader.
			Until(() => { lock (m_readers) return Results("SCAN 00000101 FE").Count >= 1 && m_readers.Count(r => r == null) > restarts; });
		}

		[Fact]
		public void UdpCommands_ListTheBus_RelayFrames_SetNames_Restart_AndPassOnTheRest()
		{
			Start("COM68", 4);
			m_controller.UdpMessageReceived += cmd => cmd == "HELLO" ? new[] { "HELLO", "THERE" } : null;

			using (UdpClient client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
			{
				client.Client.ReceiveTimeout = 3000;
				int port = ((IPEndPoint)client.Client.LocalEndPoint).Port;
				// Sends one MSS packet to the listener and reads count replies; each Receive
				// throws after 3 s if a reply is missing.
				Func<string, string, int, List<MssUdpMessage>> ask = (cmd, data, count) =>
				{
					byte[] packet = ASCII.ToByteArray(new MssUdpMessage("127.0.0.1", "127.0.0.1", port, m_listenerPort, cmd, data, DateTime.Now).ToPacketString());
					client.Send(packet, packet.Length, new IPEndPoint(IPAddress.Loopback, m_listenerPort));
					IPEndPoint from = null;
					return Enumerable.Range(0, count).Select(i => MssUdpMessage.FromPacketString(ASCII.FromByteArray(client.Receive(ref from)))).ToList();
				};
				Func<string, string> hex = text => HEXString.FromByteArray(ASCII.ToByteArray(text));

				// before any detection the bus holds the host alone, and a restart starts the detection
				Assert.Equal("00000000", ask("GET_BUS_INFO", "", 1)[0].UDP_DataStr);
				Assert.Equal("00000000", ask("RESTART_BUS", "", 1)[0].UDP_DataStr);
				Until(() => Logged("HOST_HEARTBEAT").Count >= 1);

				foreach (string cmd in new[] { "SYS HW", "GET_BUS_INFO" })
				{
					// Both commands list the bus: the command itself with the host address, then
					// the PBC, then the four readers.
					List<MssUdpMessage> bus = ask(cmd, "", 6);
					Assert.Equal(new[] { cmd, "PBC_DETECT", "READER_DETECT", "READER_DETECT", "READER_DETECT", "READER_DETECT" }, bus.Select(m => m.CmdStr));
					Assert.Equal(new[] { "00000000", "00000100", "00000101", "00000102", "00000200", "00000300" }, bus.Select(m => m.UDP_DataStr.Substring(0, 8)));
				}

				// The reader ID request (v4) to 0200; its answer carries the ID 1234 (D2 04 00).
				List<byte> request = new List<byte> { 0x02, 0x44, 0x00, 0x06, 0x10, 0x10, 0xFF, 0x01 };
				// The CRC is appended low byte first, the order ChecksumTests checks.
				request.AddRange(Checksum.GetCRC16(request));
				// getPCanCommand wraps the request for 0x200, BUS_CMD relays it, and the reply
				// data starts with the answer frame.
				string frame = HEXString.FromByteArray(ProtocolCommands.getPCanCommand(0x200, 0, request.ToArray()));
				Assert.StartsWith("00000000000002000244000B00D20400", ask("BUS_CMD", frame, 1)[0].UDP_DataStr);

				// The new name comes back padded to 16 characters.
				Assert.Equal("00000200,NewDoor         ", ask("SET_FRIENDLY_NAME", "00000200,NewDoor", 1)[0].UDP_DataStr);
				Assert.Equal("00000300,Barn            ", ask("SET_LOCATION_NAME", "00000300,Barn", 1)[0].UDP_DataStr);
				// The names take effect after a restart and a new detection. They then show as hex
				// in the READER_DETECT data of 0x200 and 0x300, entries 4 and 5.
				Assert.Equal("00000000", ask("RESTART_BUS", "", 1)[0].UDP_DataStr);
				Until(() => Results("START_DETECT").Count == 2 && m_controller.ReaderDetectedList.Count == 4);
				List<MssUdpMessage> renamed = ask("GET_BUS_INFO", "", 6);
				Assert.Contains(hex("NewDoor         "), renamed[4].UDP_DataStr);
				Assert.Contains(hex("Barn            "), renamed[5].UDP_DataStr);

				// HELLO goes to UdpMessageReceived and is answered with its own pair, while SYS
				// commands are answered by the listener.
				Assert.Equal("THERE", ask("HELLO", "", 1)[0].UDP_DataStr);
				Assert.Equal(new[] { "SYS: CR Version", "SYS: OS Platform", "SYS: OS Version" }, ask("SYS OS", "", 3).Select(m => m.CmdStr));
				Assert.StartsWith("00000000,Program Memory available", ask("SYS HOST MEMORY", "", 1)[0].UDP_DataStr);
			}
		}

		[Fact]
		public void ReaderChecker_StartCheckingUDP_FindsTheReadersThroughTheRunningHost()
		{
			Start("COM60", 4);
			m_controller.Initialize();
			Until(() => Logged("HOST_HEARTBEAT").Count >= 1);

			ReaderChecker checker = new ReaderChecker();
			List<int> ids = new List<int>();
			checker.ResultChanged += r => { lock (ids) ids.Add(r.ReaderID); };
			try
			{
				IPEndPoint host = new IPEndPoint(IPAddress.Loopback, m_listenerPort);
				// Each check goes through the running host's listener to one reader, and
				// ResultChanged must fire once per check, with IDs 1234 for 0x200 and 5678 for
				// 0x300.
				Assert.True(checker.StartCheckingUDP(4, 1356, FreePort(), host, 0x200));
				Until(() => { lock (ids) return ids.Count == 1; });
				Assert.True(checker.StartCheckingUDP(3, 125, new IPEndPoint(IPAddress.Loopback, FreePort()), host, 0x300));
				Until(() => { lock (ids) return ids.Count == 2; });
				Assert.Equal(new[] { 1234, 5678 }, ids);
			}
			finally
			{
				// Disposed in finally, so a failed wait does not leave the checker running.
				checker.Dispose();
			}
		}
	}
}
