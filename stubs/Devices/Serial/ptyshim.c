/* Stand-in for what a serial port does that a pty does not, preloaded (LD_PRELOAD) into the process that opens a serial
   pty (Mono's SerialPort, through libMonoPosixHelper):
   - the modem-signal ioctls TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC, which a pty refuses and SerialPort calls whenever it
     opens a port (DTR and RTS), so the open fails with "Inappropriate ioctl for device". Here they succeed on a terminal
     that refuses them: DTR and RTS keep what was set, and carrier, CTS and DSR read as up;
   - a port opens with an empty input queue, as a real one does (a pty keeps what the device sent while it was closed).
   Every other call goes to the real function. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <termios.h>
#include <unistd.h>

static int lines[1024];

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
    int error = errno;
    if (result == 0 || (error != ENOTTY && error != EINVAL) || fd < 0 || fd >= 1024 || !isatty(fd))
    {
        errno = error;
        return result;
    }
    int *bits = arg;
    switch (request)
    {
    case TIOCMGET: *bits = lines[fd] | TIOCM_CAR | TIOCM_CTS | TIOCM_DSR; return 0;
    case TIOCMSET: lines[fd] = *bits; return 0;
    case TIOCMBIS: lines[fd] |= *bits; return 0;
    case TIOCMBIC: lines[fd] &= ~*bits; return 0;
    }
    errno = error;
    return result;
}

int open(const char *path, int flags, ...)
{
    static int (*real_open)(const char *, int, ...);
    mode_t mode = 0;
    if (flags & (O_CREAT | O_TMPFILE))
    {
        va_list ap;
        va_start(ap, flags);
        mode = va_arg(ap, mode_t);
        va_end(ap);
    }
    if (!real_open)
        real_open = (int (*)(const char *, int, ...))dlsym(RTLD_NEXT, "open");
    int fd = real_open(path, flags, mode);
    int error = errno;
    if (fd >= 0 && (flags & O_NOCTTY) && isatty(fd))
        tcflush(fd, TCIFLUSH);
    errno = error;
    return fd;
}
