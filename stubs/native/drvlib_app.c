/*
 * Stand-in for drvlib_app.dll, the GPIO driver of the host-control device, whose GPIO_*
 * functions caltatra.DevTools.HostControl.LEDControl calls to switch its LEDs. Built as
 * libdrvlib_app.so; Mono loads it for [DllImport("drvlib_app.dll")]. The pin states live
 * in memory; each set is printed to stderr as "GPIO <pin> <0/1>".
 */
#include <stdio.h>

/* The register block the driver hands out (27 words, as LEDControl's GPIO_REGS). */
static unsigned int regs[27];
static unsigned char pins[256];

void *GPIO_AllocSpace(void)
{
	return regs;
}

int GPIO_FreeSpace(void)
{
	return 1;
}

void GPIO_Init_Pin(void *_regs, unsigned char _pin, int _isOutput, int _defaultState)
{
	pins[_pin] = _defaultState ? 1 : 0;
}

int GPIO_Get_Pin(void *_regs, unsigned char _pin)
{
	return pins[_pin];
}

void GPIO_Set_Pin(void *_regs, unsigned char _pin, int _state)
{
	pins[_pin] = _state ? 1 : 0;
	fprintf(stderr, "GPIO %d %d\n", _pin, pins[_pin]);
	fflush(stderr);
}

unsigned char GPIO_Test_Pin(void *_regs, unsigned char _pin)
{
	return pins[_pin];
}
