/*
 * Runs a check on a reader over USB, COM, PCan, UDP, TCP or I2C. Each public start method builds a
 * new RequestInfo, makes sure m_serialPort has the right kind of port, then has a ThreadOpenPort
 * open it. When opening succeeds, the opened port is attached to the request and handed to the
 * long-lived ThreadCheck. Status and result events from ThreadCheck are passed on to this class's
 * own events, and NO_ANSWER statuses are counted along the way. Cancel stops a check but keeps the
 * port; Dispose also closes it.
 */
using System;
using System.Net;

using caltatra.DevTools.Communication.ReaderCheck.Parameters;

namespace caltatra.DevTools.Communication.ReaderCheck
{
    public class ReaderChecker
    {
        public delegate void StatusEventHandler(StatusEventArgs _status);
        public delegate void ResultChangedEventHandler(ResultInfo _result);

        public event StatusEventHandler StatusChanged;
        public event ResultChangedEventHandler ResultChanged;

        /// <summary>
        /// Created once in the constructor and reused by every start, so its event subscriptions
        /// last for the life of this object.
        /// </summary>
        private ThreadCheck m_checkThread;
        /// <summary>
        /// Null until the first start and again after Cancel; each start replaces it.
        /// </summary>
        private ThreadOpenPort m_openThread;

        /// <summary>
        /// Kept between starts so that a port of the matching kind can be reused; volatile, so each
        /// read sees the latest reference assigned.
        /// </summary>
        private volatile SerialPort.BASESerialPort m_serialPort;
        /// <summary>
        /// Replaced by each public start method; the open-port callback reads it to attach the
        /// opened port.
        /// </summary>
        private RequestInfo m_reqInfo;

        /// <summary>
        /// Counts NO_ANSWER statuses since the last start, e.g. three NO_ANSWER events after
        /// StartCheckingUSB leave it at 3.
        /// </summary>
        public int NoAnswerCounter;

        /// <summary>
        /// Subscribing here, once, means events from every later check reach the two handlers
        /// below.
        /// </summary>
        public ReaderChecker()
        {
            m_checkThread = new ThreadCheck();
            m_checkThread.StatusChanged += new ThreadCheck.StatusEventHandler(m_checkThread_StatusChanged);
            m_checkThread.ResultChanged += new ThreadCheck.ResultChangedEventHandler(m_checkThread_ResultChanged);
        }

        /// <summary>
        /// Any exception thrown by a subscriber is swallowed, so it does not reach the code that
        /// raised the result.
        /// </summary>
        private void m_checkThread_ResultChanged(ResultInfo _result)
        {
            try
            {
                if (ResultChanged != null)
                {
                    ResultChanged(_result);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Counts before forwarding, so the counter is updated even with no subscriber or a
        /// throwing one. The open-port callback also calls this directly to report RUNNING and
        /// FAILED, so subscribers get those like statuses from the check thread.
        /// </summary>
        private void m_checkThread_StatusChanged(StatusEventArgs _status)
        {
            if (_status.Status == CheckStatus.NO_ANSWER)
            {
                NoAnswerCounter += 1;
            }

            try
            {
                if (StatusChanged != null)
                {
                    StatusChanged(_status);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Disposes both threads before closing and clearing the port.
        /// </summary>
        public void Dispose()
        {
            if (m_checkThread != null)
            {
                m_checkThread.Dispose();
            }

            if (m_openThread != null)
            {
                m_openThread.Dispose();
            }

            ResetSerialPort();
        }

        /// <summary>
        /// Unlike Dispose, keeps the port instance, so the next start can reuse it if its kind and
        /// name match; the open thread is dropped and a new one is made on the next start.
        /// </summary>
        public void Cancel()
        {
            if (m_checkThread != null)
            {
                m_checkThread.Cancel();
            }

            if (m_openThread != null)
            {
                m_openThread.Dispose();
                m_openThread = null;
            }
        }

        /// <summary>
        /// Closes the port only if it is open, then clears the reference so the next Initialize
        /// call builds a new one.
        /// </summary>
        private void ResetSerialPort()
        {
            if (m_serialPort != null)
            {
                if (m_serialPort.IsOpen)
                {
                    m_serialPort.Close();
                }

                m_serialPort = null;
            }
        }

        /// <summary>
        /// Tells whether the current port can be reused for the requested link. USB and I2C match
        /// by type alone; a COM port also needs the same name, e.g. a COMSerialPort named COM2
        /// matches "COM2" but not "COM3". UDP and TCP always give false, so those ports are rebuilt
        /// on every start; _localPort and _remoteEndPoint are not read.
        /// </summary>
        private Boolean SerialPortInstanceOK(String _portName, Int32 _localPort, IPEndPoint _remoteEndPoint)
        {
            if (m_serialPort == null)
            {
                return false;
            }

            switch (_portName)
            {
                case ("USB"):
                    {
                        if (m_serialPort is SerialPort.USBSerialPort)
                        {
                            return true;
                        }
                    }
                    break;
                case ("UDP"):
                    {
                        return false;
                    }
                case ("TCP"):
                    {
                        return false;
                    }
                case ("I2C"):
                    {
                        if (m_serialPort is SerialPort.I2CSerialPort)
                            return true;
                        else
                            return false;

                    }
                // Any name other than the four link names is taken as a COM port name.
                default:
                    {
                        if (m_serialPort is SerialPort.COMSerialPort)
                        {
                            if (m_serialPort.PortName == _portName)
                            {
                                return true;
                            }
                        }
                    }
                    break;
            }

            return false;
        }

        private void InitializeUSB()
        {
            if (!SerialPortInstanceOK("USB", -1, null))
            {
                ResetSerialPort();

                m_serialPort = new SerialPort.USBSerialPort();
                m_serialPort.PortName = "USB";
            }
        }

        /// <summary>
        /// Reuses the port only if it is a COM port with exactly this name; any other kind or name
        /// is closed and replaced.
        /// </summary>
        private void InitializeSER(String _portName)
        {
            if (!SerialPortInstanceOK(_portName, -1, null))
            {
                ResetSerialPort();

                m_serialPort = new SerialPort.COMSerialPort();
                m_serialPort.PortName = _portName;
            }
        }

        /// <summary>
        /// Always builds a new UDP port, since the reuse check never accepts UDP; the old port is
        /// closed first.
        /// </summary>
        private void InitializeUDP(Int32 _localPort, IPEndPoint _remoteEndPoint)
        {
            if (!SerialPortInstanceOK("UDP", _localPort, _remoteEndPoint))
            {
                ResetSerialPort();

                m_serialPort = new SerialPort.UDPSerialPort(_localPort, _remoteEndPoint);
            }
        }

        /// <summary>
        /// _localEndPoint must not be null, as its Port is read before the reuse check.
        /// </summary>
        private void InitializeUDP(IPEndPoint _localEndPoint, IPEndPoint _remoteEndPoint)
        {
            if (!SerialPortInstanceOK("UDP", _localEndPoint.Port, _remoteEndPoint))
            {
                ResetSerialPort();

                m_serialPort = new SerialPort.UDPSerialPort(_localEndPoint, _remoteEndPoint);
            }
        }

        private void InitializeTCP(IPEndPoint _remoteEndPoint)
        {
            if (!SerialPortInstanceOK("TCP", -1, _remoteEndPoint))
            {
                ResetSerialPort();

                m_serialPort = new SerialPort.TCPSerialPort(_remoteEndPoint);
            }
        }
        /// <summary>
        /// As with the other TCP overload, the port is always replaced; only this one passes a
        /// local endpoint to the new TCPSerialPort.
        /// </summary>
        private void InitializeTCP(IPEndPoint _localEndPoint, IPEndPoint _remoteEndPoint)
        {
            if (!SerialPortInstanceOK("TCP", -1, _remoteEndPoint))
            {
                ResetSerialPort();

                m_serialPort = new SerialPort.TCPSerialPort(_localEndPoint, _remoteEndPoint);
            }
        }
        private void InitializeI2C()
        {
            if (!SerialPortInstanceOK("I2C", -1, null))
            {
                ResetSerialPort();

                m_serialPort = new SerialPort.I2CSerialPort();
            }
        }

        /// <summary>
        /// Every start method builds a fresh RequestInfo, so no field set by an earlier start
        /// carries over; flags not set here keep RequestInfo's defaults.
        /// </summary>
        public Boolean StartCheckingUSB(Int32 _protocol, Int16 _frequency)
        {
            m_reqInfo = new RequestInfo();
            m_reqInfo.Protocol = _protocol;
            m_reqInfo.Frequency = _frequency;
            m_reqInfo.IsBT = false;
            m_reqInfo.IsPCan = false;
            m_reqInfo.IsUdpTcp = false;

            InitializeUSB();

            return StartChecking();
        }

        public Boolean StartCheckingSER(Int32 _protocol, Int16 _frequency, String _portName, Boolean _isBT)
        {
            m_reqInfo = new RequestInfo();
            m_reqInfo.Protocol = _protocol;
            m_reqInfo.Frequency = _frequency;
            m_reqInfo.IsBT = _isBT;
            m_reqInfo.IsPCan = false;
            m_reqInfo.IsUdpTcp = false;

            InitializeSER(_portName);

            return StartChecking();
        }

        /// <summary>
        /// _remotePCan is stored as PCanRemote; the port is chosen by _portName below.
        /// </summary>
        public Boolean StartCheckingPCan(Int32 _protocol, Int16 _frequency, String _portName, UInt32 _remotePCan)
        {
            m_reqInfo = new RequestInfo();
            m_reqInfo.Protocol = _protocol;
            m_reqInfo.Frequency = _frequency;
            m_reqInfo.IsBT = false;
            m_reqInfo.IsPCan = true;
            m_reqInfo.IsUdpTcp = false;
            m_reqInfo.PCanRemote = _remotePCan;

            // e.g. "COM2" gives a COMSerialPort named COM2, while null gives the USB port.
            if(_portName != null)
                InitializeSER(_portName);
            else
                InitializeUSB();

            return StartChecking();
        }

        /// <summary>
        /// Marks the request as both IsBT and IsUdpTcp. The local IP comes from
        /// IPTools.GetLocalAddress, not from a parameter; _remoteEndPoint must not be null.
        /// </summary>
        public Boolean StartCheckingUDP(Int32 _protocol, Int16 _frequency, Int32 _localPort, IPEndPoint _remoteEndPoint, UInt32 _remotePCan)
        {
            m_reqInfo = new RequestInfo();
            m_reqInfo.Protocol = _protocol;
            m_reqInfo.Frequency = _frequency;
            m_reqInfo.IsBT = true;
            m_reqInfo.IsPCan = false;
            m_reqInfo.PCanRemote = _remotePCan;
            m_reqInfo.IsUdpTcp = true;
            m_reqInfo.LocalIP = caltatra.DevTools.Communication.IPTools.GetLocalAddress().ToString();
            m_reqInfo.LocalPort = _localPort;
            m_reqInfo.RemoteIP = _remoteEndPoint.Address.ToString();
            m_reqInfo.RemotePort = _remoteEndPoint.Port;

            InitializeUDP(_localPort, _remoteEndPoint);

            return StartChecking();
        }
        /// <summary>
        /// Takes local address and port from _localEndPoint instead of looking up the host address.
        /// </summary>
        public Boolean StartCheckingUDP(Int32 _protocol, Int16 _frequency, IPEndPoint _localEndPoint, IPEndPoint _remoteEndPoint, UInt32 _remotePCan)
        {
            m_reqInfo = new RequestInfo();
            m_reqInfo.Protocol = _protocol;
            m_reqInfo.Frequency = _frequency;
            m_reqInfo.IsBT = true;
            m_reqInfo.IsPCan = false;
            m_reqInfo.PCanRemote = _remotePCan;
            m_reqInfo.IsUdpTcp = true;
            m_reqInfo.LocalIP = _localEndPoint.Address.ToString();
            m_reqInfo.LocalPort = _localEndPoint.Port;
            m_reqInfo.RemoteIP = _remoteEndPoint.Address.ToString();
            m_reqInfo.RemotePort = _remoteEndPoint.Port;

            InitializeUDP(_localEndPoint, _remoteEndPoint);

            return StartChecking();
        }

        /// <summary>
        /// LocalPort is not set here, so it keeps RequestInfo's default; the local IP is looked up
        /// as in the first UDP overload.
        /// </summary>
        public Boolean StartCheckingTCP(Int32 _protocol, Int16 _frequency, IPEndPoint _remoteEndPoint, UInt32 _remotePCan)
        {
            m_reqInfo = new RequestInfo();
            m_reqInfo.Protocol = _protocol;
            m_reqInfo.Frequency = _frequency;
            m_reqInfo.IsBT = true;
            m_reqInfo.IsPCan = false;
            m_reqInfo.PCanRemote = _remotePCan;
            m_reqInfo.IsUdpTcp = true;
            m_reqInfo.LocalIP = caltatra.DevTools.Communication.IPTools.GetLocalAddress().ToString();
            m_reqInfo.RemoteIP = _remoteEndPoint.Address.ToString();
            m_reqInfo.RemotePort = _remoteEndPoint.Port;

            InitializeTCP(_remoteEndPoint);

            return StartChecking();
        }
        /// <summary>
        /// _localIpAddress is stored as given, without parsing, and the TCP port is built from the
        /// remote endpoint alone.
        /// </summary>
        public Boolean StartCheckingTCP(Int32 _protocol, Int16 _frequency, String _localIpAddress,  IPEndPoint _remoteEndPoint, UInt32 _remotePCan)
        {
            m_reqInfo = new RequestInfo();
            m_reqInfo.Protocol = _protocol;
            m_reqInfo.Frequency = _frequency;
            m_reqInfo.IsBT = true;
            m_reqInfo.IsPCan = false;
            m_reqInfo.PCanRemote = _remotePCan;
            m_reqInfo.IsUdpTcp = true;
            m_reqInfo.LocalIP = _localIpAddress;
            m_reqInfo.RemoteIP = _remoteEndPoint.Address.ToString();
            m_reqInfo.RemotePort = _remoteEndPoint.Port;

            InitializeTCP(_remoteEndPoint);

            return StartChecking();
        }
        /// <summary>
        /// The I2C address goes only into the request; the port is created without it.
        /// </summary>
        public Boolean StartCheckingI2C(Int32 _protocol, Int16 _frequency, Byte _i2cAddress)
        {
            m_reqInfo = new RequestInfo();
            m_reqInfo.Protocol = _protocol;
            m_reqInfo.Frequency = _frequency;
            m_reqInfo.IsBT = false;
            m_reqInfo.IsPCan = false;
            m_reqInfo.IsUdpTcp = false;
            m_reqInfo.IsI2C = true;
            m_reqInfo.I2C_Address = _i2cAddress;

            InitializeI2C();

            return StartChecking();
        }

        /// <summary>
        /// Resets the no-answer count, replaces any earlier open thread and starts opening
        /// m_serialPort with the request's protocol. The return value is that of
        /// StartOpenPortThread; the check itself begins later, in the completion callback. Every
        /// public caller sets m_reqInfo first, so the false branch needs it to be null.
        /// </summary>
        private Boolean StartChecking()
        {
            NoAnswerCounter = 0;
            if (m_reqInfo != null)
            {
                if (m_openThread != null)
                {
                    m_openThread.Dispose();
                }

                m_openThread = new ThreadOpenPort();
                m_openThread.OpenPortCompleted += new ThreadOpenPort.OpenPortCompletedEventHandler(m_openThread_OpenPortCompleted);

                return m_openThread.StartOpenPortThread(m_reqInfo.Protocol, m_serialPort);
            }

            return false;
        }

        /// <summary>
        /// On success, attaches the opened port to the current request, reports RUNNING and starts
        /// the check; on failure it reports FAILED. If m_reqInfo is null on success, nothing is
        /// reported or started.
        /// </summary>
        private void m_openThread_OpenPortCompleted(Boolean _result, caltatra.DevTools.Communication.SerialPort.BASESerialPort _serPort)
        {
            if (_result)
            {
                if (m_reqInfo != null)
                {
                    m_reqInfo.SerialPort = _serPort;
                    m_checkThread_StatusChanged(new StatusEventArgs(CheckStatus.RUNNING, "Port opened"));
                    m_checkThread.StartChecking(m_reqInfo);
                }
            }
            else
            {
                m_checkThread_StatusChanged(new StatusEventArgs(CheckStatus.FAILED, "Could not open port!"));
            }
        }
    }
}
