/*
 * Drives ReaderChecker end to end against an external DeviceStandIn process, which answers from a
 * device table in a temporary folder and is reached through a socat pty or a loopback TCP port.
 * Each test starts its peers with StartPty or StartTcp, which record processes and links so that
 * Dispose can kill and remove them. It then calls a StartChecking method and hands the returned
 * flag to Wait. The constructor wires StatusChanged and ResultChanged to fill m_statuses and
 * m_result and to set m_done, which Wait blocks on and then resets. The last tests read /proc and
 * call libc readlink to count open descriptors and named threads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using caltatra.DevTools.Communication.ReaderCheck;
using caltatra.DevTools.Communication.ReaderCheck.Parameters;
using Xunit;
using Xunit.Abstractions;

namespace caltatra.DevTools.Tests
{
	/// <summary>
	/// ReaderChecker as a caller uses it, against the device stand-in (stubs/DeviceStandIn) on a
	/// pty made by socat, or on a loopback TCP port. Needs stubs/ptyshim in LD_PRELOAD (build.sh).
	/// </summary>
	public class ReaderCheckTests : IDisposable
	{
		private const string TABLE =
			"00000200 kind=reader id=1234 hw=0300 fw=040001 protocol=4 freq=1356\n" +
			"00000300 kind=reader id=70196 hw=0105 fw=030207 protocol=3 freq=125\n" +
			"00000100 kind=pbc id=4097 hw=0102 fw=010300 protocol=4\n" +
			"00000101 kind=module id=70001 hw=0201 fw=020100 protocol=4 freq=868\n";

		/// <summary>
		/// Resolved once per class by walking up from the output directory to the folder that holds
		/// build.sh; StandIn is built from it.
		/// </summary>
		private static readonly string Root = FindRoot();
		private readonly string m_dir;
		/// <summary>
		/// Every process and pty link a test starts is recorded here, so that Dispose can remove
		/// them after a failed assertion as well.
		/// </summary>
		private readonly List<Process> m_processes = new List<Process>();
		private readonly List<string> m_links = new List<string>();
		private readonly ITestOutputHelper m_output;

		private readonly ReaderChecker m_checker = new ReaderChecker();
		/// <summary>
		/// Filled from the checker's event callbacks, so every access takes a lock on the list.
		/// </summary>
		private readonly List<StatusEventArgs> m_statuses = new List<StatusEventArgs>();
		/// <summary>
		/// Set by a FAILED status or by a result; Wait resets it after each wait.
		/// </summary>
		private readonly ManualResetEvent m_done = new ManualResetEvent(false);
		private ResultInfo m_result;
		/// <summary>
		/// Status sequence of the latest Wait, kept after m_statuses is cleared so that tests can
		/// assert on it.
		/// </summary>
		private List<CheckStatus> m_last;

		public ReaderCheckTests(ITestOutputHelper _output)
		{
			m_output = _output;
			// A fresh directory per test instance keeps the pty links and the table of separate
			// runs apart.
			m_dir = Path.Combine(Path.GetTempPath(), "rc" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(m_dir);
			File.WriteAllText(Path.Combine(m_dir, "table.txt"), TABLE);
			m_checker.StatusChanged += s =>
			{
				lock (m_statuses) m_statuses.Add(s);
				// FAILED ends a check without a result, so it must release Wait too; otherwise
				// Wait would only return at its timeout.
				if (s.Status == CheckStatus.FAILED) m_done.Set();
			};
			m_checker.ResultChanged += r => { m_result = r; m_done.Set(); };
		}

		public void Dispose()
		{
			m_checker.Dispose();
			foreach (Process process in m_processes)
			{
				// Kill failures, for example on a process that has already exited, are swallowed
				// so that the remaining processes and links are still cleaned up.
				try { process.Kill(); process.WaitForExit(2000); } catch { }
			}
			foreach (string link in m_links) File.Delete(link); // socat, killed, leaves its link
			Directory.Delete(m_dir, true);
		}

		private static string FindRoot()
		{
			string dir = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(dir, "build.sh"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
			return dir;
		}

		private static string StandIn
		{
			get { return Path.Combine(Root, "stubs/DeviceStandIn/bin/Debug/net48/DeviceStandIn.exe"); }
		}

		/// <summary>
		/// socat makes a pty at _link with the stand-in ("serial [address]" or "bus") at its other end.
		/// </summary>
		private string StartPty(string _link, string _mode)
		{
			m_links.Add(_link);
			m_processes.Add(Process.Start(new ProcessStartInfo("socat",
				"PTY,link=" + _link + ",raw,echo=0 \"EXEC:mono " + StandIn + " " + m_dir + "/table.txt " + _mode + "\"") { UseShellExecute = false }));
			// Waits up to about 2.5 s (50 × 50 ms) for socat to create the link.
			for (int i = 0; i < 50 && !File.Exists(_link); i++) Thread.Sleep(50);
			Assert.True(File.Exists(_link), "socat made no pty at " + _link);
			return _link;
		}

		/// <summary>
		/// The stand-in as network gateway on 127.0.0.1; returns its end point once it accepts.
		/// </summary>
		private IPEndPoint StartTcp()
		{
			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			IPEndPoint endPoint = (IPEndPoint)free.LocalEndpoint;
			free.Stop();
			m_processes.Add(Process.Start(new ProcessStartInfo("mono", StandIn + " " + m_dir + "/table.txt tcp " + endPoint.Port) { UseShellExecute = false }));
			// Probes for up to about 5 s (100 × 50 ms); each refused connect throws
			// SocketException and retries, and the first successful connect returns.
			for (int i = 0; i < 100; i++)
			{
				try { using (TcpClient probe = new TcpClient()) probe.Connect(endPoint); return endPoint; }
				catch (SocketException) { Thread.Sleep(50); }
			}
			throw new Exception("stand-in not listening");
		}

		/// <summary>
		/// Waits for the result (or FAILED) and returns it; logs what came back.
		/// </summary>
		private ResultInfo Wait(bool _started, int _seconds = 8)
		{
			// The return value of the StartChecking call is asserted here, so a refused start
			// fails before any waiting.
			Assert.True(_started);
			m_done.WaitOne(_seconds * 1000);
			// Reset before the result is read so that the next Wait blocks again; m_result is
			// cleared for the same reason.
			m_done.Reset();
			ResultInfo result = m_result;
			m_result = null;
			lock (m_statuses)
			{
				m_output.WriteLine(string.Join(", ", m_statuses.Select(s => s.ToString())));
				if (result != null)
				{
					m_output.WriteLine(result.ToString().Replace("\n", " ") + "Baudrate: " + result.Baudrate
						+ " HWInfo: " + (result.GetHWInfoAnswerBytes == null ? "none" : BitConverter.ToString(result.GetHWInfoAnswerBytes)));
					// With a result, the sequence must open with RUNNING and end with COMPLETED; a
					// FAILED run returns null and skips these checks.
					Assert.Equal(CheckStatus.RUNNING, m_statuses[0].Status);
					Assert.Equal(CheckStatus.COMPLETED, m_statuses.Last().Status);
				}
				m_last = m_statuses.Select(s => s.Status).ToList();
				m_statuses.Clear();
			}
			return result;
		}

		private static bool NoNode(params string[] _patterns)
		{
			// True only if /dev holds no entry matching any of the patterns, so tests that create
			// nodes there run only where no real node exists.
			return _patterns.All(p => Directory.GetFiles("/dev", p).Length == 0);
		}

		[Fact]
		public void SerFindsV4And3000ReadersAlternatingProtocolsInAutoMode()
		{
			string v4 = StartPty(m_dir + "/COM7", "serial 00000200");
			string p3 = StartPty(m_dir + "/COM8", "serial 00000300");

			// The v4 reader answers the first request, so NoAnswerCounter stays 0 and its 14-byte
			// hardware info answer is kept.
			ResultInfo result = Wait(m_checker.StartCheckingSER(255, 255, v4, false));
			Assert.Equal(1234, result.ReaderID);
			Assert.Equal(4, result.Protocol);
			Assert.Equal(1356, result.Frequency);
			Assert.Equal(0, result.PortType);
			Assert.Equal(57600u, result.Baudrate);
			Assert.Equal(14, result.GetHWInfoAnswerBytes.Length);
			Assert.Equal(0, m_checker.NoAnswerCounter);

			// The first request is v4, which the 3000 reader leaves unanswered.
			result = Wait(m_checker.StartCheckingSER(255, 255, p3, false));
			Assert.Equal(70196, result.ReaderID);
			Assert.Equal(3, result.Protocol);
			Assert.Equal(1356, result.Frequency);
			// No hardware info bytes are kept for this reader, unlike the v4 case above.
			Assert.Null(result.GetHWInfoAnswerBytes);
			Assert.Equal(1, m_checker.NoAnswerCounter);
		}

		[Fact]
		public void PortThatCannotOpenFails()
		{
			// socat never created COM9, so opening it fails and FAILED is the only status
			// reported.
			Assert.Null(Wait(m_checker.StartCheckingSER(4, 1356, m_dir + "/COM9", false)));
			Assert.Equal(CheckStatus.FAILED, Assert.Single(m_last));
		}

		[Fact]
		public void UsbOpensTheUsbSerialNode()
		{
			// Returning early lets the test pass without running.
			if (!NoNode("ttyUSB*", "ttyACM*")) return; // a real device would be taken first
			StartPty("/dev/ttyUSB0", "serial 00000200");

			ResultInfo result = Wait(m_checker.StartCheckingUSB(4, 1356));
			Assert.Equal(1234, result.ReaderID);
			// PortType 4 marks USB, against 0 for serial and 2 for TCP in the other tests.
			Assert.Equal(4, result.PortType);
		}

		[Fact]
		public void I2CReaderAnswersAtItsAddress()
		{
			if (!NoNode("i2c-1")) return;
			StartPty("/dev/i2c-1", "serial 00000200");

			ResultInfo result = Wait(m_checker.StartCheckingI2C(4, 1356, 0x50));
			Assert.Equal(1234, result.ReaderID);
			Assert.Equal(4, result.Protocol);
		}

		[Fact]
		public void TcpGatewayAnswersBothOverloads()
		{
			IPEndPoint gateway = StartTcp();

			// First overload: end point only, with 255, 255 and table key 00000200; PortType 2
			// marks TCP.
			ResultInfo result = Wait(m_checker.StartCheckingTCP(255, 255, gateway, 0x00000200));
			Assert.Equal(1234, result.ReaderID);
			Assert.Equal(2, result.PortType);
			Assert.Equal(1356, result.Frequency);

			// Second overload adds a host string and fixed 4, 1356, and asks for entry 00000101.
			result = Wait(m_checker.StartCheckingTCP(4, 1356, "127.0.0.1", gateway, 0x00000101));
			Assert.Equal(70001, result.ReaderID);
			Assert.Equal(14, result.GetHWInfoAnswerBytes.Length);
		}

		[Fact]
		public void PCanMissingDeviceCountsNoAnswerUntilCancelThenSamePortFindsModule()
		{
			string bus = StartPty(m_dir + "/COM2", "bus");

			// 0x00000900 has no table entry, so no device answers and the checker keeps reporting
			// NO_ANSWER.
			Assert.True(m_checker.StartCheckingPCan(4, 1356, bus, 0x00000900));
			// Polls for up to 6 s until the first NO_ANSWER is counted.
			for (int i = 0; i < 60 && m_checker.NoAnswerCounter == 0; i++) Thread.Sleep(100);
			m_checker.Cancel();
			// Gives the cancelled check time to stop, so that no further NO_ANSWER events arrive
			// while they are counted.
			Thread.Sleep(700);
			lock (m_statuses)
			{
				// Each NO_ANSWER event must match one increment of the counter.
				Assert.Equal(m_statuses.Count(s => s.Status == CheckStatus.NO_ANSWER), m_checker.NoAnswerCounter);
				Assert.True(m_checker.NoAnswerCounter > 0);
				m_statuses.Clear();
			}

			// The module's answer goes to 00000001 (its address with the second byte cleared).
			ResultInfo result = Wait(m_checker.StartCheckingPCan(255, 255, bus, 0x00000101));
			Assert.Equal(70001, result.ReaderID);
			Assert.Equal(868, result.Frequency);
			Assert.Equal(0, result.PortType);
		}

		[Fact]
		public void DisposeEndsTheThreadsAndClosesThePort()
		{
			string bus = StartPty(m_dir + "/COM3", "bus");
			// Resolves the socat link to its /dev/pts path, so that this process's open
			// descriptors can be matched to it.
			string pts = Target(bus);
			Assert.True(m_checker.StartCheckingPCan(4, 1356, bus, 0x00000900));
			// Waits up to 3 s for the checker to open the pty.
			for (int i = 0; i < 30 && Opened(pts) == 0; i++) Thread.Sleep(100);
			Assert.Equal(1, Opened(pts));

			Thread.Sleep(600); // the check threads of earlier tests end within 500 ms of their Dispose
			// Counted just before Dispose, so threads left by other checkers cancel out and only
			// this checker's thread should disappear.
			int before = CheckThreads();
			m_checker.Dispose();
			Thread.Sleep(1000);
			Assert.Equal(0, Opened(pts));
			// Dispose must close the port descriptor and end exactly one CheckThread.
			Assert.Equal(before - 1, CheckThreads());
		}

		[System.Runtime.InteropServices.DllImport("libc")]
		private static extern int readlink(string _path, byte[] _buffer, int _size);

		private static string Target(string _link)
		{
			byte[] buffer = new byte[256];
			int length = readlink(_link, buffer, buffer.Length);
			// readlink returns -1 on error and writes no terminator, so only the returned length
			// is decoded; paths that are not links map to an empty string.
			return length < 0 ? "" : System.Text.Encoding.ASCII.GetString(buffer, 0, length);
		}

		private static int Opened(string _file)
		{
			// Each /proc/self/fd entry links to the file it has open, so counting links to _file
			// counts this process's open descriptors on it.
			return Directory.GetFileSystemEntries("/proc/self/fd").Count(fd => Target(fd) == _file);
		}

		private static int CheckThreads()
		{
			// Each thread has a directory under /proc/self/task whose comm file holds its name,
			// and the checker's threads are recognised by the name CheckThread.
			return Directory.GetDirectories("/proc/self/task").Count(t => File.ReadAllText(t + "/comm").Trim() == "CheckThread");
		}
	}
}
