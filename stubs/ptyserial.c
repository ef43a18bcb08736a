/* Stand-in for a serial cable's modem lines, for the serial tests: a socat pty pair plays the
 * cable, and a pty refuses the modem-line ioctls that Mono's SerialPort makes when it opens a
 * port. Preloaded with LD_PRELOAD, this answers TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC with
 * success where the device says ENOTTY, and changes nothing else. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    int result = real_ioctl(fd, request, arg);
    if (result < 0 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET
        || request == TIOCMBIS || request == TIOCMBIC))
        return 0;
    return result;
}
