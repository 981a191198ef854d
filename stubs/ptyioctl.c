/* Stand-in for the modem lines of a serial port on a pseudo-terminal.
 *
 * Mono's SerialPort.Open sets DTR and RTS with TIOCMGET/TIOCMSET, which a pseudo-terminal
 * refuses ("Inappropriate ioctl for device"). Preloaded into the program (LD_PRELOAD), this
 * answers those modem-line requests as a serial port would when the real call fails, and
 * passes every other call on.
 *
 * gcc -shared -fPIC -o stubs/ptyioctl.so stubs/ptyioctl.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int modem_lines = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list list;
    va_start(list, request);
    void *arg = va_arg(list, void *);
    va_end(list);

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY && arg)
    {
        switch (request)
        {
        case TIOCMGET:
            *(int *)arg = modem_lines;
            return 0;
        case TIOCMSET:
            modem_lines = *(int *)arg;
            return 0;
        case TIOCMBIS:
            modem_lines |= *(int *)arg;
            return 0;
        case TIOCMBIC:
            modem_lines &= ~*(int *)arg;
            return 0;
        }
    }
    return result;
}
