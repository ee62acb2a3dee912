/*
 * Gathers PCan bus command names as string constants. Being const, each value is compiled into
 * every caller, so changing one needs callers rebuilt. Some values differ from their identifiers,
 * e.g. DETECT_START holds "START_DETECT" and SCAN_SCRIPT holds "SCAN".
 */
using System;


using caltatra.DevTools.Communication.PCanBusControl;
using caltatra.DevTools.HostControl.Settings;

namespace caltatra.DevTools.Communication.PCanBusControl
{
    public struct PCanBusTypicalCommandNames
    {
        public const String DETECT_START = "START_DETECT";
        public const String DETECT_READER = "DETECT";
        public const String RESTART_READER = "RESTART";
        public const String RESTART_READERS_COMPLETED = "RESTART_READERS_COMPLETED";
        public const String RESTART_PBCs_COMPLETED = "RESTART_PBCs_COMPLETED";
        public const String RESTART_COMPLETED = "RESTART_COMPLETED";
        public const String SCAN_SCRIPT = "SCAN";
        public const String NOREADER_SENDHEARTBEAT = "NO READER - SEND HEARTBEAT";
        public const String NEXT_DEVICE = "NEXT_DEVICE";
        public const String NEXT_DEVICE_PBC = "NEXT_DEVICE_PBC";
    }
}
