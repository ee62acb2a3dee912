/*
 * Stand-in for coredll.dll's GlobalMemoryStatus (Windows CE), which
 * caltatra.DevTools.HostControl.MemoryStatusChecker calls. Built as libcoredll.so;
 * Mono loads it for [DllImport("coredll.dll")]. It fills the MemStatus structure
 * (eight 32-bit ints) from this machine's memory: sysinfo for the sizes, MemAvailable
 * of /proc/meminfo for the available physical memory, the load in percent of the
 * physical memory in use; sizes are clamped to int.
 */
#include <stdio.h>
#include <limits.h>
#include <sys/sysinfo.h>

typedef struct
{
	int dwLength;
	int dwMemoryLoad;
	int dwTotalPhys;
	int dwAvailPhys;
	int dwTotalPageFile;
	int dwAvailPageFile;
	int dwTotalVirtual;
	int dwAvailVirtual;
} MEMSTATUS;

static int clamp(unsigned long long _value)
{
	return _value > INT_MAX ? INT_MAX : (int)_value;
}

/* MemAvailable in bytes, or 0 when /proc/meminfo does not have it. */
static unsigned long long mem_available(void)
{
	unsigned long long kb = 0;
	char line[256];
	FILE *f = fopen("/proc/meminfo", "r");
	if (f == NULL)
		return 0;
	while (fgets(line, sizeof line, f) != NULL)
	{
		if (sscanf(line, "MemAvailable: %llu kB", &kb) == 1)
			break;
	}
	fclose(f);
	return kb * 1024ULL;
}

void GlobalMemoryStatus(MEMSTATUS *_status)
{
	struct sysinfo info;
	unsigned long long total, avail;

	if (_status == NULL || sysinfo(&info) != 0)
		return;

	total = (unsigned long long)info.totalram * info.mem_unit;
	avail = mem_available();
	if (avail == 0 || avail > total)
		avail = ((unsigned long long)info.freeram + info.bufferram) * info.mem_unit;

	_status->dwLength = sizeof(MEMSTATUS);
	_status->dwMemoryLoad = total > 0 ? (int)((total - avail) * 100ULL / total) : 0;
	_status->dwTotalPhys = clamp(total);
	_status->dwAvailPhys = clamp(avail);
	_status->dwTotalPageFile = clamp((unsigned long long)info.totalswap * info.mem_unit);
	_status->dwAvailPageFile = clamp((unsigned long long)info.freeswap * info.mem_unit);
	_status->dwTotalVirtual = clamp(total + (unsigned long long)info.totalswap * info.mem_unit);
	_status->dwAvailVirtual = clamp(avail + (unsigned long long)info.freeswap * info.mem_unit);
}
