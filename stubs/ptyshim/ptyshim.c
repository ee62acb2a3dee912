/*
 * Stand-in for the modem lines of a real serial port and for the I2C bus driver (i2c-dev).
 * Loaded with LD_PRELOAD into the process that opens a port. A pseudo-terminal has no modem
 * lines and no I2C address, so ioctl TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC and I2C_SLAVE fail on
 * it ("Inappropriate ioctl for device"); on a pty this shim lets them succeed instead (TIOCMGET
 * reports CTS, DSR and CD up; I2C_SLAVE prints the address to stderr). Every other call, and
 * these calls on anything but a pty, go to the real ioctl unchanged.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>
#include <sys/ioctl.h>

#define I2C_SLAVE 0x0703

typedef int (*ioctl_fn)(int, unsigned long, ...);

static int is_pty(int fd)
{
	char name[64];
	return ttyname_r(fd, name, sizeof name) == 0 && strncmp(name, "/dev/pts/", 9) == 0;
}

int ioctl(int fd, unsigned long request, ...)
{
	static ioctl_fn real_ioctl;
	va_list ap;
	void *arg;
	int result, saved;

	va_start(ap, request);
	arg = va_arg(ap, void *);
	va_end(ap);

	if (!real_ioctl)
		real_ioctl = (ioctl_fn)dlsym(RTLD_NEXT, "ioctl");

	result = real_ioctl(fd, request, arg);
	if (result >= 0)
		return result;
	if (request != TIOCMGET && request != TIOCMSET && request != TIOCMBIS && request != TIOCMBIC
		&& request != I2C_SLAVE)
		return result;

	saved = errno;
	if (!is_pty(fd)) {
		errno = saved;
		return result;
	}
	if (request == TIOCMGET && arg)
		*(int *)arg = TIOCM_CTS | TIOCM_DSR | TIOCM_CD;
	if (request == I2C_SLAVE)
		fprintf(stderr, "I2C_SLAVE 0x%02lx\n", (unsigned long)arg);
	errno = 0;
	return 0;
}
