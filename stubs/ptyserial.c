/*
 * Stand-in for the modem-control lines of a serial port, for running the updater on a
 * pseudo-terminal (stubs/device). A pseudo-terminal has no such lines, and Mono's SerialPort.Open
 * fails there on its TIOCMGET with "Inappropriate ioctl for device". Preloaded into the program
 * (LD_PRELOAD), this answers TIOCMGET with no lines set where the real call fails with ENOTTY, and
 * passes every other call through.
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
    void *arg;
    int ret;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    ret = real_ioctl(fd, request, arg);
    if (ret == -1 && errno == ENOTTY && request == TIOCMGET) {
        *(int *)arg = 0;
        return 0;
    }
    return ret;
}
