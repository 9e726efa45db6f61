/* Stand-in for a real serial port's modem lines (RTS, DTR), loaded with LD_PRELOAD.
 * A pty has no modem lines, so the TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC ioctls that
 * Mono's SerialPort.Open issues fail there; this lets those four succeed, with no line set. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list args;
    void *arg;
    int ret;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    ret = real_ioctl(fd, request, arg);
    if (ret == -1 && (request == TIOCMGET || request == TIOCMSET ||
                      request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        ret = 0;
    }
    return ret;
}
