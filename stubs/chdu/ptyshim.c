/*
 * Part of the CHDU device stand-in. Mono 6.8 cannot open a pty as a SerialPort: the modem-line
 * ioctls (TIOCMGET, TIOCMSET, TIOCMBIS, TIOCMBIC) fail on a pty with ENOTTY. Loaded with
 * LD_PRELOAD, this wrapper makes them succeed on a pty (TIOCMGET reports no lines set) and hands
 * every other call to the real ioctl. A pty opened non-blocking may also answer a read or write
 * with EAGAIN although poll reported it ready, which Mono's SerialPort turns into an IOException;
 * such a call is retried once the pty is ready again, as on a serial port.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <poll.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <sys/sysmacros.h>
#include <sys/stat.h>
#include <unistd.h>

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

static ssize_t retry(int fd, short events, ssize_t n)
{
    struct pollfd p = { fd, events, 0 };
    return n < 0 && errno == EAGAIN && is_pty(fd) && poll(&p, 1, 1000) > 0 ? 1 : 0;
}

ssize_t read(int fd, void *buf, size_t count)
{
    static ssize_t (*real_read)(int, void *, size_t);
    ssize_t n;
    int tries = 0;

    if (!real_read)
        real_read = (ssize_t (*)(int, void *, size_t))dlsym(RTLD_NEXT, "read");
    do
        n = real_read(fd, buf, count);
    while (tries++ < 5 && retry(fd, POLLIN, n));
    return n;
}

ssize_t write(int fd, const void *buf, size_t count)
{
    static ssize_t (*real_write)(int, const void *, size_t);
    ssize_t n;
    int tries = 0;

    if (!real_write)
        real_write = (ssize_t (*)(int, const void *, size_t))dlsym(RTLD_NEXT, "write");
    do
        n = real_write(fd, buf, count);
    while (tries++ < 5 && retry(fd, POLLOUT, n));
    return n;
}
