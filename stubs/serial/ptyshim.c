/* PLATFORM-REPLACEMENT (stub): lets Mono's SerialPort open a pseudo-terminal as if it were a USB serial port.
 * Mono sets/reads the modem lines (DTR/RTS, TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC) when it opens a port; a pty
 * refuses those ioctls ("Inappropriate ioctl for device"). This LD_PRELOAD library answers them as a port with
 * no modem lines would, so a device stand-in can sit on the other side of the pty. Build:
 *   gcc -shared -fPIC -o libptyshim.so ptyshim.c -ldl
 */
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
    int r = real_ioctl(fd, request, arg);
    if (r < 0 && errno == ENOTTY &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET && arg)
            *(int *)arg = 0;
        errno = 0;
        return 0;
    }
    return r;
}
