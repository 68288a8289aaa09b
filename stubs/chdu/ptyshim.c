/*
 * Part of the CHDU device stand-in. Mono 6.8 cannot open a pty as a SerialPort: the modem-line
 * ioctls (TIOCMGET, TIOCMSET, TIOCMBIS, TIOCMBIC) fail on a pty with ENOTTY. Loaded with
 * LD_PRELOAD, this wrapper makes them succeed on a pty (TIOCMGET reports no lines set) and hands
 * every other call to the real ioctl.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <sys/sysmacros.h>
#include <sys/stat.h>

static int is_pty(int fd)
{
    struct stat st;
    /* Unix98 pty slaves have majors 136-143. */
    return fstat(fd, &st) == 0 && S_ISCHR(st.st_mode) && major(st.st_rdev) >= 136 && major(st.st_rdev) <= 143;
}

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list ap;
    void *arg;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");

    if ((request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC) && is_pty(fd)) {
        if (request == TIOCMGET && arg)
            *(int *)arg = 0;
        return 0;
    }
    return real_ioctl(fd, request, arg);
}
