/* Stand-in for the modem lines (DTR, RTS) that a pseudo-terminal lacks. Loaded with LD_PRELOAD, it
   keeps them in a variable where the real ioctl refuses TIOCMGET or TIOCMSET, so that Mono's
   SerialPort.Open works on the stand-in device's port. Everything else goes to the real ioctl. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int lines;

int ioctl(int fd, unsigned long request, ...)
{
	static int (*real)(int, unsigned long, void *);
	va_list ap;
	va_start(ap, request);
	void *arg = va_arg(ap, void *);
	va_end(ap);
	if (!real)
		real = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
	int r = real(fd, request, arg);
	if (r < 0 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET))
	{
		if (request == TIOCMGET)
			*(int *)arg = lines;
		else
			lines = *(int *)arg;
		return 0;
	}
	return r;
}
