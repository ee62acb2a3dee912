/*
 * Polls the device's memory status on a separate thread and answers whether the memory load is
 * under a threshold. Initialize starts a thread that, every ThreadIdleTime_ms milliseconds, fills
 * m_CurrentStatus through the native GlobalMemoryStatus call; MemoryLoad and IsMemoryAvailable
 * read that cached value under the same lock. Dispose only raises a flag the loop checks between
 * polls. Until the first poll has run, MemoryLoad reads 0 and memory counts as available.
 */
using System.Runtime.InteropServices;
using System.Threading;

namespace caltatra.DevTools.HostControl
{
    public static class MemoryStatusChecker
    {
        private static ThreadStart m_threadStart;

        /// <summary>
        /// Imported from coredll.dll, the Windows CE core library.
        /// </summary>
        [DllImport("coredll.dll")] 
        private static extern void GlobalMemoryStatus(ref MemStatus lpBuffer);

        private static volatile bool m_dispose = false;
        private static MemStatus m_CurrentStatus = new MemStatus();
        private static object m_lockMemStatus = new object();

        private static volatile bool m_initialized = false;
        public static bool Initialized { get { return m_initialized; } }

        private static volatile bool m_threadActive = false;
        public static bool CheckActive { get { return m_threadActive; } }

        private static volatile int m_threadIdleTime = 2000;
        private static volatile int m_lowerPercentage = 25;
        /// <summary>
        /// Percentage of memory meant to stay free; values outside 6..79 are ignored and the old
        /// value is kept.
        /// </summary>
        public static int LowerPercentage 
        { 
            get 
            { 
                return m_lowerPercentage; 
            } 
            set 
            {
                if (value > 5 && value < 80)
                    m_lowerPercentage = value;
            } 
        }

        public static float MemoryLoad
        {
            get
            {
                try
                {
                    Monitor.Enter(m_lockMemStatus);

                    // A zero total means no poll has filled the struct yet, so a load of 0 is
                    // reported.
                    if (m_CurrentStatus.dwTotalPhys == 0)
                    {
                        Monitor.Exit(m_lockMemStatus);
                        return 0.0f;
                    }

                    int percLoad = m_CurrentStatus.dwMemoryLoad;

                    Monitor.Exit(m_lockMemStatus);
                    
                    return percLoad;
                }
                catch { }

                return 0.0f;
            }
        }

        public static bool IsMemoryAvailable
        {
            get
            {
                try
                {
                    // Example: with LowerPercentage 25, a load above 75 percent gives false and 75
                    // or less gives true. An exception is read as memory available.
                    if (MemoryLoad > (100 - m_lowerPercentage))
                        return false;

                    return true;
                }
                catch { }

                return true;
            }
        }

        public static int ThreadIdleTime_ms
        {
            get { return m_threadIdleTime; }
            // Values of 500 ms or less are ignored; the loop uses a new value at its next sleep.
            set { if (value > 500) m_threadIdleTime = value; }
        }

        public static bool Initialize()
        {
            // A second call does not start another thread.
            if (m_initialized)
                return true;

            //start the thread
            if (m_threadStart == null)
                m_threadStart = new System.Threading.ThreadStart(ThreadTaskNoParameter);

            Thread threadToUse = new Thread(m_threadStart);
            threadToUse.Priority = ThreadPriority.Normal;
            threadToUse.Name = "MemStatusCheckThread";
            // Cleared before Start so that a loop stopped by an earlier Dispose runs again in the
            // new thread.
            m_dispose = false;
            try
            {
                threadToUse.Start();
                m_initialized = true;
            }
            catch
            {
                return false;
            }

            return true;
        }

        public static void Dispose()
        {
            // Only signals the loop; it ends after its current sleep, and CheckActive turns false
            // once it has. Initialize starts it again.
            m_dispose = true;
            m_initialized = false;
        }

        private static void ThreadCheck()
        {
            m_threadActive = true;
            while (!m_dispose)
            {
                try
                {
                    // TryEnter lets the poller skip a cycle instead of waiting while a reader
                    // holds the lock.
                    if (Monitor.TryEnter(m_lockMemStatus))
                    {
                        try
                        {
                            m_CurrentStatus = new MemStatus();
                            // GlobalMemoryStatus expects dwLength set to the struct size before
                            // the call.
                            m_CurrentStatus.dwLength = Marshal.SizeOf(m_CurrentStatus);

                            GlobalMemoryStatus(ref m_CurrentStatus);
                        }
                        finally
                        {
                            Monitor.Exit(m_lockMemStatus);
                        }
                    }

                    Thread.Sleep(m_threadIdleTime);
                }
                catch
                {
                    // A failed poll waits as long as a good one, so the loop does not spin.
                    Thread.Sleep(m_threadIdleTime);
                }
            }
            m_threadActive = false;
        }

        private static void ThreadTaskNoParameter()
        {
            ThreadCheck();
        }
    }
}
