/*
 * Stand-in for a USB CDC-ACM port's modem-control lines, loaded with LD_PRELOAD so that
 * Mono's SerialPort can open a pseudo-terminal as its COM port. A pty refuses the
 * TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC ioctls with ENOTTY; this reports them as done
 * (all lines clear for TIOCMGET). Every other call passes through unchanged.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY
        && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return result;
}
