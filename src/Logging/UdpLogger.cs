using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;

using caltatra.DevTools.Communication;
using caltatra.DevTools.Converter;
using caltatra.DevTools.DataStructures;
using caltatra.DevTools.HostControl;

namespace caltatra.DevTools.Logging
{
	/// <summary>
	/// Queues MSS messages and sends them on a thread of its own, every ThreadIdleTime_ms and once
	/// more when disposed, from LocalPort to every host of RemoteHostList.
	/// </summary>
	public class UdpLogger
	{
		/// <summary>
		/// The UDP port the messages are sent from.
		/// </summary>
		public int LocalPort;
		/// <summary>
		/// The hosts each message goes to.
		/// </summary>
		public List<RemoteHostToSend> RemoteHostList = new List<RemoteHostToSend>();
		/// <summary>
		/// Time between two sends, in ms.
		/// </summary>
		public int ThreadIdleTime_ms;
		/// <summary>
		/// True to blink the LED when messages are sent.
		/// </summary>
		public bool LedBlinkWhenDataLogged;
		/// <summary>
		/// True to keep the LED on while there are messages to send.
		/// </summary>
		public bool LedOnWhenDataToLog;
		/// <summary>
		/// The LED of this logger.
		/// </summary>
		public LEDControl.LEDs LED;

		protected volatile bool m_dispose;

		// a message to send: command, data, time
		private class Item
		{
			internal string Cmd;
			internal string Data;
			internal DateTime Time;
		}

		private List<Item> m_items = new List<Item>();
		private object m_lock = new object();
		private ManualResetEvent m_wake = new ManualResetEvent(false);
		private UdpClient m_udpClient;
		private Thread m_thread;

		/// <summary>
		/// A logger from port 11000 to no host, not started.
		/// </summary>
		public UdpLogger()
		{
			LocalPort = 11000;
			ThreadIdleTime_ms = 500;
			LED = LEDControl.LEDs.LEDRed;
		}

		/// <summary>
		/// Opens LocalPort and starts the sending thread (once; not after Dispose).
		/// </summary>
		public void StartLogging()
		{
			if (m_dispose || m_thread != null)
				return;

			try
			{
				m_udpClient = new UdpClient(LocalPort);
			}
			catch
			{
				return;
			}
			m_thread = new Thread(ThreadSend);
			m_thread.Name = "UdpLoggerThread";
			m_thread.IsBackground = true;
			m_thread.Start();
		}

		/// <summary>
		/// Queues an MSS message with the command and data, stamped now.
		/// </summary>
		public void AddMssString(string _cmd, string _data)
		{
			if (m_dispose)
				return;

			Item item = new Item();
			item.Cmd = _cmd;
			item.Data = _data;
			item.Time = DateTime.Now;
			bool first;
			lock (m_lock)
			{
				first = m_items.Count == 0;
				m_items.Add(item);
			}
			if (first && LedOnWhenDataToLog)
				LEDControl.TurnLEDon(LED);
		}

		/// <summary>
		/// Sends what is left, ends the thread and closes the port; later messages are dropped.
		/// </summary>
		public void Dispose()
		{
			m_dispose = true;
			m_wake.Set();
			if (m_thread != null && m_thread != Thread.CurrentThread)
				m_thread.Join();
			if (m_udpClient != null)
				m_udpClient.Close();
		}

		private void ThreadSend()
		{
			while (!m_dispose)
			{
				m_wake.WaitOne(ThreadIdleTime_ms);
				SendItems();
			}
			SendItems();
		}

		private void SendItems()
		{
			List<Item> items;
			lock (m_lock)
			{
				if (m_items.Count == 0)
					return;
				items = m_items;
				m_items = new List<Item>();
			}

			string localAddress = IPTools.GetLocalAddress().ToString();
			foreach (Item item in items)
			{
				foreach (RemoteHostToSend host in RemoteHostList)
				{
					try
					{
						byte[] packet = ASCII.ToByteArray(new MssUdpMessage(host.Address, localAddress, LocalPort, host.Port, item.Cmd, item.Data, item.Time).ToPacketString());
						m_udpClient.Send(packet, packet.Length, host.Address, host.Port);
					}
					catch
					{
					}
				}
			}

			if (LedBlinkWhenDataLogged)
				LEDControl.BlinkLED(LED);
			else if (LedOnWhenDataToLog && m_items.Count == 0)
				LEDControl.TurnLEDoff(LED);
		}
	}
}
