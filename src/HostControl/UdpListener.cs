/*
 * Listens for UDP text packets on a configured port on a background thread and answers each
 * sender. If the settings enable it, the constructor binds a UdpClient and starts the thread. The
 * thread polls for queued datagrams, parses each one as an MssUdpMessage, and otherwise sleeps in
 * slices for up to ThreadIdle_ms. "SYS OS" and "SYS HOST MEMORY" are answered here. Every other
 * command goes to the MssUdpMessageReceived handler, whose returned strings are sent back as
 * command/data pairs. Dispose sets the shared volatile flag, waits for the thread to end, then
 * closes the client.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

using caltatra.DevTools;
using caltatra.DevTools.Communication;
using caltatra.DevTools.Converter;
using caltatra.DevTools.DataStructures;
using caltatra.DevTools.HostControl.Settings;

namespace caltatra.DevTools.HostControl
{
    public class UdpListener
    {
        /// <summary>
        /// Created only when the listener is enabled. It is used for receiving on the listener
        /// thread and for every reply.
        /// </summary>
        private UdpClient m_UdpClient;
        /// <summary>
        /// Refreshed on every loop pass before any receive, so each reply carries the current local
        /// address as its sender.
        /// </summary>
        private IPAddress m_LocalAddress;
        /// <summary>
        /// When nonzero, replies put this value first as eight hex digits; for example, 26 gives
        /// "0000001A,".
        /// </summary>
        private uint m_LocalPCanAddress;
        
        private Thread m_ListenerThread;
        /// <summary>
        /// Volatile so the listener thread sees a write from Dispose without a stale cached value.
        /// The thread also sets it itself when Enabled is cleared.
        /// </summary>
        internal volatile bool m_dispose;

        
        /// <summary>
        /// Clearing this from another thread stops the loop on its next pass, and Send then refuses
        /// to send.
        /// </summary>
        public bool Enabled;
        public int LocalPort;
        public int ThreadIdle_ms;

        /// <summary>
        /// The handler returns alternating command and data strings to send back, or null for no
        /// reply.
        /// </summary>
        public delegate string[] MssUdpMessageReceivedEventHandler(string _udpCMD, string _pCanMessage);
        public event MssUdpMessageReceivedEventHandler MssUdpMessageReceived;

        public UdpListener(UdpListenerSettings _udpListenerSettings)
            : this(_udpListenerSettings, 0)
        {
        }

        /// <summary>
        /// With null settings the listener stays disabled, and no client or thread is created.
        /// </summary>
        public UdpListener(UdpListenerSettings _udpListenerSettings, uint _pCanAddressHost)
        {
            if (_udpListenerSettings != null)
            {
                this.Enabled = _udpListenerSettings.Enabled;
                this.LocalPort = _udpListenerSettings.LocalPort;
                this.ThreadIdle_ms = _udpListenerSettings.ThreadIdleTime_ms;
                this.m_LocalPCanAddress = _pCanAddressHost;
                
                // A disabled listener is marked disposed, so StartThread will refuse to start.
                this.m_dispose = !this.Enabled;

                if (this.Enabled)
                {
                    // Binding throws SocketException if the port is already in use. The exception
                    // then reaches the caller and no thread is started.
                    this.m_UdpClient = new UdpClient(this.LocalPort);
                    this.StartThread();
                }
            }
            else
            {
                this.Enabled = false;
            }
        }

        /// <summary>
        /// Join blocks until the loop sees the flag. That can take about one sleep slice, or as
        /// long as a running handler call takes.
        /// </summary>
        public void Dispose()
        {
            this.m_dispose = true;
            this.Enabled = false;

            // Clearing the event drops all subscribers, so any packet handled afterwards is not
            // passed to them.
            this.MssUdpMessageReceived = null;

            // the listener thread ends before its port is closed
            if (this.m_ListenerThread != null && this.m_ListenerThread != Thread.CurrentThread)
                this.m_ListenerThread.Join();
            // The client is closed only after the join, so no receive or send is in progress on
            // the listener thread when the socket goes away.
            if (this.m_UdpClient != null)
                this.m_UdpClient.Close();
        }

        /// <summary>
        /// Returns false if the listener is disposed or disabled, if a thread already exists, or if
        /// the thread cannot be created or started.
        /// </summary>
        private bool StartThread()
        {
            if (this.m_dispose)
            {
                return false;
            }

            if (this.m_ListenerThread != null)
            {
                return false;
            }

            try
            {
                this.m_ListenerThread = new Thread(() => this.Thread_Receive());
                this.m_ListenerThread.Priority = ThreadPriority.Normal;
                this.m_ListenerThread.Name = "UDPListenerThread";
                this.m_ListenerThread.Start();
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The loop ends only through m_dispose, either set by Dispose or derived here from Enabled
        /// being false.
        /// </summary>
        private void Thread_Receive()
        {
            Tracer.WriteLine("UDPListener ReceiveThread started");
            
            Boolean WorkDone = false;
            while (!WorkDone)
            {
                if (!this.Enabled)
                {
                    this.m_dispose = true;
                }
                if (this.m_dispose)
                {
                    WorkDone = true;
                }
                else
                {
                    m_LocalAddress = IPTools.GetLocalAddress();

                    // Checking Available avoids a blocking Receive, so the loop keeps noticing
                    // m_dispose. Receive is called only when a datagram is already queued, so it
                    // returns at once.
                    if (this.m_UdpClient.Client.Available > 0)
                    {
                        byte[] received;
                        // Receive fills this endpoint with the datagram's source address and port,
                        // which is where the replies go.
                        IPEndPoint messageSource = new IPEndPoint(IPAddress.Any, 0);
                        
                        received = this.m_UdpClient.Receive(ref messageSource);
                        // Parsing, the handler call and the replies all run on this thread, so a
                        // slow handler delays every later packet.
                        this.DataReceived(received, messageSource);
                    }
                    else
                    {
                        // The wait does not check Available, so a new datagram may sit for up to
                        // ThreadIdle_ms. With the 1000 ms default, the thread sleeps 100 ms six
                        // times while at least 500 ms remain, then sleeps in 10 ms steps until the
                        // time is up.
                        var timeStart = System.DateTime.Now;
                        if (this.m_dispose == false)
                        {
                            while ((System.DateTime.Now - timeStart).TotalMilliseconds < ThreadIdle_ms)
                            {  	// warte X ms
                                if (this.ThreadIdle_ms - (System.DateTime.Now - timeStart).TotalMilliseconds >= 500)
                                {
                                    Thread.Sleep(100);
                                }
                                else
                                {
                                    Thread.Sleep(10);
                                }
                                
                                // Checking after each slice means a disposed listener waits at
                                // most one slice here.
                                if (this.m_dispose)  // break if disposed
                                {
                                    break;
                                }
                            }
        				}
                    }
                }
            }
        }

        /// <summary>
        /// The bytes are decoded as ASCII and parsed. An empty datagram, an unparsable packet and
        /// any exception in this method, including a failed send or handler reply, are dropped
        /// without an answer.
        /// </summary>
        private void DataReceived(byte[] _received, IPEndPoint _messageSource)
        {
            if ((_received != null) && (_received.Length > 0))
            {
                try
                {
                    MssUdpMessage message = MssUdpMessage.FromPacketString(ASCII.FromByteArray(_received));
                    if (message != null)
                    {
                        // If the packet names its sender by something other than an IP literal,
                        // that name is resolved. Replies then go to the resolved address but keep
                        // the port the datagram came from. If resolution returns null, the
                        // datagram's source address is kept.
                        if (!IPTools.IsIPAddress(message.SenderAddress))
                        {
                            IPAddress newIpAddress = IPTools.GetRemoteIPAddress(message.SenderAddress);
                            if (newIpAddress != null)
                            {
                                _messageSource.Address = newIpAddress;
                            }
                        }

                        switch (message.CmdStr)
                        {
                            // Sends three separate reply datagrams: the runtime version, the OS
                            // platform and the OS version. Each one is prefixed with the PCan
                            // address when that address is nonzero.
                            case "SYS OS":
				            {
                                String strCmd;
                                
                                if (m_LocalPCanAddress > 0)
                                {
                                    strCmd = String.Format("{0:X8},{1}", m_LocalPCanAddress, Environment.Version);

                                    // The reply uses the sender's address and port from the
                                    // packet, this host's address and LocalPort, a reply label,
                                    // the data and the current time.
                                    strCmd = new MssUdpMessage(
                                                                 message.SenderAddress,
                                                                 this.m_LocalAddress.ToString(),
                                                                 this.LocalPort,
                                                                 message.SenderPort,
                                                                 "SYS: CR Version",
                                                                 strCmd,
                                                                 DateTime.Now
                                                               ).ToPacketString();

                                    // A null packet string skips only this reply; the other
                                    // replies are still sent.
                                    if (strCmd != null)
                                    {
                                        this.Send(strCmd, _messageSource);
                                    }

                                    strCmd = String.Format("{0:X8},{1}", m_LocalPCanAddress, Environment.OSVersion.Platform);
                                    strCmd = new MssUdpMessage(
                                                message.SenderAddress,
                                                this.m_LocalAddress.ToString(),
                                                this.LocalPort,
                                                message.SenderPort,
                                                "SYS: OS Platform",
                                                strCmd,
                                                DateTime.Now
                                                ).ToPacketString();

                                    if (strCmd != null)
                                    {
                                        this.Send(strCmd, _messageSource);
                                    }

                                    strCmd = String.Format("{0:X8},{1}", m_LocalPCanAddress, Environment.OSVersion.Version);
                                    strCmd = new MssUdpMessage(
                                                                message.SenderAddress,
                                                                this.m_LocalAddress.ToString(),
                                                                this.LocalPort,
                                                                message.SenderPort,
                                                                "SYS: OS Version",
                                                                strCmd,
                                                                DateTime.Now
                                                                ).ToPacketString();

                                    if (strCmd != null)
                                    {
                                        this.Send(strCmd, _messageSource);
                                    }
                                }
                                else
                                {
                                    // Without a PCan address the data is the bare value, with no
                                    // hex prefix.
                                    strCmd = String.Format("{0}", Environment.Version);
                                    strCmd = new MssUdpMessage(
                                                               message.SenderAddress,
                                                               this.m_LocalAddress.ToString(),
                                                               this.LocalPort,
                                                               message.SenderPort,
                                                               "SYS: CR Version",
                                                               strCmd,
                                                               DateTime.Now
                                                              ).ToPacketString();

                                    if (strCmd != null)
                                    {
                                        this.Send(strCmd, _messageSource);
                                    }

                                    strCmd = String.Format("{0}", Environment.OSVersion.Platform);
                                    strCmd = new MssUdpMessage(
                                                               message.SenderAddress,
                                                               this.m_LocalAddress.ToString(),
                                                               this.LocalPort,
                                                               message.SenderPort,
                                                               "SYS: OS Platform",
                                                               strCmd,
                                                               DateTime.Now
                                                               ).ToPacketString();

                                    if (strCmd != null)
                                    {
                                        this.Send(strCmd, _messageSource);
                                    }

                                    strCmd = String.Format("{0}", Environment.OSVersion.Version);
                                    strCmd = new MssUdpMessage(
                                                                message.SenderAddress,
                                                                this.m_LocalAddress.ToString(),
                                                                this.LocalPort,
                                                                message.SenderPort,
                                                                "SYS: OS Version",
                                                                strCmd,
                                                                DateTime.Now
                                                              ).ToPacketString();

                                    if (strCmd != null)
                                    {
                                        this.Send(strCmd, _messageSource);
                                    }
                                }
				            }
                                break;

                            // Answered only while memory checking is active; otherwise the request
                            // gets no reply. Example data: "00000000,Program Memory available:
                            // YES. Program Memory used: 42%". The hex prefix is always present
                            // here, even when the address is zero.
                            case "SYS HOST MEMORY":
                            if (MemoryStatusChecker.CheckActive)
                            {
                                String memInfo = String.Format("Program Memory used: {0}%", MemoryStatusChecker.MemoryLoad);
                                String strCmd;

                                if (MemoryStatusChecker.IsMemoryAvailable)
                                {
                                    memInfo = "Program Memory available: YES. " + memInfo;
                                }
                                else
                                {
                                    memInfo = "Program Memory available: NO. " + memInfo;
                                }

                                strCmd = String.Format("{0:X8},{1}", m_LocalPCanAddress, memInfo);

                                strCmd = new MssUdpMessage(
                                                            message.SenderAddress,
                                                            this.m_LocalAddress.ToString(),
                                                            this.LocalPort,
                                                            message.SenderPort,
                                                            "SYS: HOST MEMORY",
                                                            strCmd,
                                                            DateTime.Now
                                                          ).ToPacketString();

                                if (strCmd != null)
                                {
                                    this.Send(strCmd, _messageSource);
                                }
                            }
                                break;

                            // Every other command goes to the event with the command string and
                            // the packet's data string.
                            default:
                            {
				                string[] ret = null;
				                try {
				                	// Exceptions from the handler are swallowed and leave ret
				                	// null. With several subscribers, only the last handler's
				                	// return value is used.
				                	if (this.MssUdpMessageReceived != null)
				                    {
				                        ret = this.MssUdpMessageReceived(message.CmdStr, message.UDP_DataStr);
				                    }
                                }
                                catch { /* don't care [event has maybe no handler...] */}
				                
				                if (ret != null)
				                {
					                // The array is read in pairs: {"A","1","B","2"} sends two
					                // replies, command "A" with data "1" and command "B" with data
					                // "2".
					                for (int i = 0; i < ret.Length; i += 2) {
			                            SendAnswer(
			                                        message.SenderAddress,
			                                        message.SenderPort,
			                                        _messageSource,
			                                        ret[i], ret[i + 1]);
					                }
				                }
                            }
                                break;
                        }
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// The text is encoded as ASCII and sent as a single datagram. The method returns false
        /// when the listener is disabled, when there is no client, or when the send throws.
        /// </summary>
        private bool Send(string _toSend, IPEndPoint _remoteEndPoint)
        {
            if(!this.Enabled)
            {
                return false;
            }
            if (this.m_UdpClient == null)
            {
                return false;
            }

            try
            {
                byte[] toSend = ASCII.ToByteArray(_toSend);
                this.m_UdpClient.Send(toSend, toSend.Length, _remoteEndPoint);
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds and sends one reply packet in the same form as the built-in answers.
        /// </summary>
        private bool SendAnswer(string _senderAddr, int _senderPort, IPEndPoint _senderMsgSource, string _cmdAnswer, string _pDataAnswer)
        {
            // A pair with a null command or null data is skipped, and the remaining pairs are
            // still sent.
            if (_cmdAnswer == null)
            {
                return false;
            }
            if (_pDataAnswer == null)
            {
                return false;
            }
            // A port of -1 or a missing address or endpoint means the sender cannot be answered,
            // so nothing is sent.
            if ((_senderAddr != null) && (_senderPort != -1) && (_senderMsgSource != null))
            {
                string toSend = new MssUdpMessage(
                                                    _senderAddr,
                                                    this.m_LocalAddress.ToString(),
                                                    this.LocalPort,
                                                    _senderPort,
                                                    _cmdAnswer,
                                                    _pDataAnswer,
                                                    DateTime.Now
                                                 ).ToPacketString();
                if (toSend != null)
                {
                    return this.Send(toSend, _senderMsgSource);
                }
            }

            return false;
        }
    }
}
