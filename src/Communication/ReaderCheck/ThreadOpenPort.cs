/*
 * Opens a serial port on a worker thread and reports the outcome through the OpenPortCompleted
 * event. StartOpenPortThread stores the port and a protocol number in fields and then starts
 * Thread_OpenPort. The worker applies the line settings once, tries Open up to three times and
 * raises the event with the port's open state. Dispose sets a volatile flag that the worker checks
 * between its steps; once the flag is set the worker ends without raising the event.
 */
using System;
using caltatra.DevTools.Communication.SerialPort;
using System.IO.Ports;
using System.Threading;

namespace caltatra.DevTools.Communication.ReaderCheck
{
    public class ThreadOpenPort
    {
        #region Event OpenPortCompleted

        /// <summary>
        /// Handlers receive the final IsOpen value and the same port object that was passed to
        /// StartOpenPortThread.
        /// </summary>
        public delegate void OpenPortCompletedEventHandler(bool _result, BASESerialPort _serPort);

        public event OpenPortCompletedEventHandler OpenPortCompleted;

        #endregion Event OpenPortCompleted

        #region private members

        /// <summary>
        /// These fields are written by the caller and read by the worker thread.
        /// </summary>
        volatile private BASESerialPort m_serialPort = null;
        volatile private bool m_dispose = false;
        private int m_protocol;

        #endregion private members

        #region public members

        /// <summary>
        /// Only sets the stop flag and drops all event subscribers; it neither waits for the worker
        /// nor closes the port. A later StartOpenPortThread clears the flag again.
        /// </summary>
        public void Dispose()
        {
            m_dispose = true;
            OpenPortCompleted = null;
        }

        #endregion public members

        #region public methodes

        /// <summary>
        /// Returns false only when Thread.Start throws, so true means the thread started, not that
        /// the port opened. A null port is accepted, and the worker then polls every 500 ms until
        /// Dispose.
        /// </summary>
        public bool StartOpenPortThread(int _protocol, BASESerialPort _serPort)
        {
            m_dispose = false;
            m_protocol = _protocol;
            m_serialPort = _serPort;

            try
            {
                // Failures while closing are ignored, so a new open attempt is still started.
                if (m_serialPort != null && m_serialPort.IsOpen)
                    m_serialPort.Close();
            }
            catch
            {
                ;
            }

            Thread thr = new Thread(() => Thread_OpenPort());
            thr.Priority = ThreadPriority.Normal;
            thr.Name = "OpenPortThread";

            try
            {
                thr.Start(); Tracer.WriteLine("Started OpenPortThread");
            }
            catch
            {
                return false;
            }

            return true;
        }

        private void Thread_OpenPort()
        {
            bool blnInitiazied = false;
            int openCount = 0;
            try
            {
                while (!m_dispose)
                {
                    if (m_serialPort != null)
                    {
                        // init port parameters
                        if (!blnInitiazied)
                        {
                            if (m_dispose)
                                continue;

                            // Protocol 2 uses 19200 baud on a COMSerialPort and 57600 otherwise.
                            // 4097 and 4098 use 115200, and every other value, including 3 and 4,
                            // uses 57600.
                            switch (m_protocol)
                            {
                                case 2:
                                    if (m_serialPort is COMSerialPort)
                                        m_serialPort.BaudRate = 19200;
                                    else
                                        m_serialPort.BaudRate = 57600;
                                    break;
                                case 3:
                                case 4:
                                default:
                                    m_serialPort.BaudRate = 57600;
                                    break;

                                case 4097:
                                case 4098:
                                    m_serialPort.BaudRate = 115200;
                                    break;
                            }
                            m_serialPort.Parity = Parity.None;
                            m_serialPort.StopBits = StopBits.One;
                            m_serialPort.Handshake = Handshake.None;
                            m_serialPort.RtsEnable = false;

                            // DTR is raised before Open, with a 5 ms pause before it and a 200 ms
                            // pause after it.
                            Thread.Sleep(5);
                            m_serialPort.DtrEnable = true;
                            Thread.Sleep(200);

                            // This is set once per thread, so a retry after a failed Open reuses
                            // these settings without applying them again.
                            blnInitiazied = true;
                            Tracer.WriteLine("OpenPortThread: SerialPort instance initialized");
                        }

                        if (m_dispose)
                            continue;

                        // Open port
                        if (!m_serialPort.IsOpen)
                        {
                            try
                            {
                                if (m_dispose)
                                    continue;

                                Tracer.WriteLine("OpenPortThread: Open communication port");
                                m_serialPort.Open();

                                // Polls IsOpen every 100 ms for at most ten rounds (about one
                                // second), and leaves early on dispose.
                                int iCount = 0;
                                while (iCount < 1000)
                                {
                                    if (m_dispose || m_serialPort.IsOpen)
                                        break;
                                    Thread.Sleep(100);
                                    iCount += 100;
                                    Tracer.WriteLine("OpenPortThread: Waiting for SerialPort to be opened");
                                }
                                // Leaves the outer loop after one Open that did not throw, whether
                                // or not IsOpen became true.
                                break;
                            }
                            catch (Exception ex)
                            {
                                Tracer.WriteLine(ex.ToString());

                                if (m_dispose)
                                    continue;
                                Thread.Sleep(100);
                                // Counts failed Open calls. After the first and second failure the
                                // loop retries 100 ms later; the third ends the loop, so at most
                                // three attempts are made.
                                openCount++;
                                if (openCount < 3)
                                    continue;
                                break;
                            }
                        }
                        else
                            break;
                    }
                    else if (!m_dispose)
                        Thread.Sleep(500);
                }
            }
            catch { }

            if (m_dispose)
                return;

            Tracer.WriteLine("OpenPortThread: Thread completed. Port Open: " + m_serialPort.IsOpen);
            try
            {
                // Handlers run on the worker thread, not on the thread that called
                // StartOpenPortThread, and any exception they throw is swallowed.
                if (OpenPortCompleted != null)
                    OpenPortCompleted(m_serialPort.IsOpen, m_serialPort);
            }
            catch
            {
            }
        }

        #endregion public methodes
    }
}
