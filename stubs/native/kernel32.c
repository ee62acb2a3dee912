/*
 * Stand-in for kernel32.dll's QueryPerformanceCounter and QueryPerformanceFrequency
 * (Windows), which caltatra.DevTools.StopWatch calls. Built as libkernel32.so; since
 * Mono's own config claims kernel32.dll, caltatra.DevTools.dll.config maps that name to
 * this file. The counter is CLOCK_MONOTONIC in nanoseconds, the frequency 1e9 a second.
 */
#include <time.h>

int QueryPerformanceCounter(long long *_count)
{
	struct timespec ts;
	if (_count == 0 || clock_gettime(CLOCK_MONOTONIC, &ts) != 0)
		return 0;
	*_count = (long long)ts.tv_sec * 1000000000LL + ts.tv_nsec;
	return 1;
}

int QueryPerformanceFrequency(long long *_frequency)
{
	if (_frequency == 0)
		return 0;
	*_frequency = 1000000000LL;
	return 1;
}
