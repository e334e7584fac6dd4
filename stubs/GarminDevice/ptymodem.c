/* STAND-IN for the modem lines of the stand-in receiver's serial cable (see GarminDevice.cs).
 * Preloaded into the program (LD_PRELOAD), it answers the modem-line requests that Mono's
 * SerialPort makes when it opens a port: a pseudo-terminal has no modem lines, so the kernel
 * refuses them and Mono fails to open it. Refused on a terminal, they are answered here from
 * lines kept in this process, with the receiver's lines (DSR, CTS, CD) always up. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

int ioctl(int fd, unsigned long request, ...)
{
	static int (*real_ioctl)(int, unsigned long, ...);
	va_list args;
	void *arg;
	int result;

	va_start(args, request);
	arg = va_arg(args, void *);
	va_end(args);
	if (!real_ioctl)
		real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
	result = real_ioctl(fd, request, arg);
	if (result == -1 && errno == ENOTTY && isatty(fd))
	{
		static int lines;
		switch (request)
		{
		case TIOCMGET: *(int *)arg = lines | TIOCM_DSR | TIOCM_CTS | TIOCM_CD; return 0;
		case TIOCMSET: lines = *(int *)arg; return 0;
		case TIOCMBIS: lines |= *(int *)arg; return 0;
		case TIOCMBIC: lines &= ~*(int *)arg; return 0;
		}
	}
	return result;
}
