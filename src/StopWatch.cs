/*
 * Measures elapsed time with the Windows high-resolution performance counter through kernel32
 * calls. Each watch is a pair of counter readings kept in a shared list guarded by a lock. Start
 * records the start reading, Stop records the end reading, and Duration turns their difference
 * into seconds using the counter frequency before scaling it to the chosen unit. StopAndShow
 * combines stop, read and removal. The outer Start and Stop use slot 0 and return seconds.
 */
namespace caltatra.DevTools
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Runtime.InteropServices;
    using System.Threading;

    static public class StopWatch
    {
        #region Methods
        /// <summary>
        /// Starts a Stopwatch
        /// </summary>
        static public void Start()
        {
            // This is a single-clock start, so it overwrites slot 0 rather than adding a watch.
            Extended.Start();
        }
        /// <summary>
        /// Stops a Stopwatch
        /// </summary>
        /// <returns>Duration in seconds period between start and stop</returns>
        static public double Stop()
        {
            // Stops slot 0, returns its length in seconds and removes the slot, so each Stop needs
            // a preceding Start.
            return Extended.StopAndShow();
        }
        #endregion
        #region StopWatch Extended Methodes
        static public class Extended
        {
            #region WatchInfo Structure
            /// <summary>
            /// A struct, so an entry read from the list is a copy, and changes are made by storing
            /// a whole new value at the index. stopTime stays 0 until Stop is called.
            /// </summary>
            struct WatchInfo
            {
                public long startTime;
                public long stopTime;

                public WatchInfo(long _start, long _stop)
                {
                    this.startTime = _start;
                    this.stopTime = _stop;
                }

                public WatchInfo(long _start)
                    : this(_start, 0L)
                { }
            }
            #endregion
            #region Timer Format
            public enum TimerFormat
            {
                MICROSECOND,
                MILLISECOND,
                SECOND,
                MINUTE,
                HOUR
            }
            #endregion

            #region Private members
            static List<WatchInfo> watchInfos = new List<WatchInfo>();
            /// <summary>
            /// Ticks per second, set on every Start. Duration and ActualDuration divide by it, so a
            /// Start must have run first.
            /// </summary>
            static long freq;
            #endregion
            #region DLLImport
            [DllImport("kernel32.dll")]
            static extern bool QueryPerformanceCounter(out long lpPerformanceCount);

            [DllImport("kernel32.dll")]
            static extern bool QueryPerformanceFrequency(out long lpFrequency);
            #endregion
            
            #region Public methodes
            static public int Start(bool _multiClock)
            {
                // Gives up the rest of the current time slice before the counter is read.
                Thread.Sleep(0);

                if(!StopWatch.Extended.QueryPerformanceFrequency(out freq))
                    throw new Exception("StopWatch not supported");

                long time = 0L;  
                int index = 0;
                StopWatch.Extended.QueryPerformanceCounter(out time);
                // Multi-clock mode appends a new watch and returns its index; the default mode
                // reuses slot 0 and returns 0.
                if (_multiClock)
                {
                    lock (watchInfos)
                    {
                        watchInfos.Add(new WatchInfo(time));
                        index = watchInfos.Count - 1;
                    }
                }
                else
                {
                    // The count is read under the same lock, so two threads cannot both add slot 0.
                    lock (watchInfos)
                    {
                        if (watchInfos.Count == 0)
                            watchInfos.Add(new WatchInfo(time));
                        else
                            watchInfos[0] = new WatchInfo(time);
                    }
                }
                return index;
            }
            static public int Start()
            {
                return Start(false);
            }
            /// <summary>
            /// Reset all safed StopWatches in item list!
            /// </summary>
            static public void Reset()
            {
                lock (watchInfos)
                {
                    watchInfos.Clear();
                }
            }
            /// <summary>
            /// An index with no entry makes the list indexer throw ArgumentOutOfRangeException.
            /// </summary>
            static public void Stop(int _index)
            {
                long time = 0L;
                StopWatch.Extended.QueryPerformanceCounter(out time);
                
                lock (watchInfos)
                {
                    watchInfos[_index] = new WatchInfo(watchInfos[_index].startTime, time);
                }
            }
            static public void Stop()
            {
                Stop(0);
            }
            static public double Duration(int _index, TimerFormat _format)
            {
                double duration = 0;

                lock (watchInfos)
                {
                    // The counter difference divided by the frequency gives seconds. For example,
                    // 3,000,000 ticks at 1,000,000 per second is 3 s, returned as 3000 for
                    // MILLISECOND or 0.05 for MINUTE. A watch that has not been stopped still has
                    // stopTime 0, so Stop must come first.
                    duration = (double)(watchInfos[_index].stopTime - watchInfos[_index].startTime) / freq;
                }
                switch (_format)
                {
                    case TimerFormat.SECOND:
                        return duration;
                    case TimerFormat.MILLISECOND:
                        return duration * 1000;
                    case TimerFormat.MICROSECOND:
                        return duration * 1E6;
                    case TimerFormat.MINUTE:
                        return duration / 60;
                    case TimerFormat.HOUR:
                        return duration / 3600;
                    default:
                        return duration;
                }
            }
            static public double Duration(int _index)
            {
                return Duration(_index, TimerFormat.SECOND);
            }
            static public double Duration(TimerFormat _format)
            {
                return Duration(0, _format);
            }
            static public double Duration()
            {
                return Duration(0, TimerFormat.SECOND);
            }
            /// <summary>
            /// Reads the counter now without storing the reading, so it can be called repeatedly on
            /// a running watch and leaves the watch unchanged.
            /// </summary>
            static public double ActualDuration(int _index, TimerFormat _format)
            {
                double duration = 0;
                long actualtime;

                lock (watchInfos)
                {
                    actualtime = 0L;
                    StopWatch.Extended.QueryPerformanceCounter(out actualtime);
                    duration = (double)(actualtime - watchInfos[_index].startTime) / freq;
                }
                switch (_format)
                {
                    case TimerFormat.SECOND:
                        return duration;
                    case TimerFormat.MILLISECOND:
                        return duration * 1000;
                    case TimerFormat.MICROSECOND:
                        return duration * 1E6;
                    case TimerFormat.MINUTE:
                        return duration / 60;
                    case TimerFormat.HOUR:
                        return duration / 3600;
                    default:
                        return duration;
                }
            }
            static public double ActualDuration(int _index)
            {
                return ActualDuration(_index, TimerFormat.SECOND);
            }
            static public double ActualDuration(TimerFormat _format)
            {
                return ActualDuration(0, _format);
            }
            static public double ActualDuration()
            {
                return ActualDuration(0, TimerFormat.SECOND);
            }
            /// <summary>
            /// The entry is removed after reading, so every later watch moves down one place. An
            /// index that Start returned earlier for one of them then points to the next watch
            /// along.
            /// </summary>
            static public double StopAndShow(int _index, TimerFormat _format)
            {
                Stop(_index);
                double duration =  Duration(_index, _format);

                lock (watchInfos)
                {
                    watchInfos.RemoveAt(_index);
                }
                return duration;
            }
            static public double StopAndShow(TimerFormat _format)
            {
                return StopAndShow(0, _format);
            }
            static public double StopAndShow()
            {
                return StopAndShow(TimerFormat.SECOND);
            }
            #endregion
        }
        #endregion
    }
}
