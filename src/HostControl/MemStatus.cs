/*
 * Groups eight int fields for a memory status record, from its length through available virtual
 * memory.
 */
namespace caltatra.DevTools.HostControl
{
    public struct MemStatus
    {
        public int dwLength;
        public int dwMemoryLoad;
        public int dwTotalPhys;
        public int dwAvailPhys;
        public int dwTotalPageFile;
        public int dwAvailPageFile;
        public int dwTotalVirtual;
        public int dwAvailVirtual;
    }
}
