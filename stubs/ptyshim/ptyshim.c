/*
 * Stand-in for a serial line's modem signals and parity, for tests only: a pseudo-terminal
 * refuses the modem-line ioctls (TIOCMGET, TIOCMSET, TIOCMBIS, TIOCMBIC) that Mono's SerialPort
 * uses, and has no parity, which glibc's tcsetattr reports as EINVAL once the pty has been set up
 * before. Loaded with LD_PRELOAD, this answers the four ioctls for such a descriptor (it keeps the
 * lines it is given and reports CTS, DSR and CD up) and sets its attributes without the parity
 * bits. Every other call goes to the real function.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <termios.h>
#include <unistd.h>

#define MAX_FDS 4096
static int lines[MAX_FDS];
static int (*real_ioctl)(int, unsigned long, ...);

static void find_real_ioctl(void)
{
	if (!real_ioctl)
		real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
}

/* A terminal without modem lines: a pseudo-terminal. */
static int is_pty(int fd)
{
	int bits;
	find_real_ioctl();
	return fd >= 0 && fd < MAX_FDS && isatty(fd) && real_ioctl(fd, TIOCMGET, &bits) != 0 && errno == ENOTTY;
}

int ioctl(int fd, unsigned long request, ...)
{
	va_list ap;
	va_start(ap, request);
	void *arg = va_arg(ap, void *);
	va_end(ap);
	find_real_ioctl();
	if (request != TIOCMGET && request != TIOCMSET && request != TIOCMBIS && request != TIOCMBIC)
		return real_ioctl(fd, request, arg);
	if (!is_pty(fd))
		return real_ioctl(fd, request, arg);

	int *bits = (int *)arg;
	switch (request) {
	case TIOCMGET: *bits = lines[fd] | TIOCM_CTS | TIOCM_DSR | TIOCM_CD; break;
	case TIOCMSET: lines[fd] = *bits; break;
	case TIOCMBIS: lines[fd] |= *bits; break;
	case TIOCMBIC: lines[fd] &= ~*bits; break;
	}
	errno = 0;
	return 0;
}

int tcsetattr(int fd, int optional_actions, const struct termios *termios_p)
{
	static int (*real_tcsetattr)(int, int, const struct termios *);
	if (!real_tcsetattr)
		real_tcsetattr = (int (*)(int, int, const struct termios *))dlsym(RTLD_NEXT, "tcsetattr");
	if (!is_pty(fd))
		return real_tcsetattr(fd, optional_actions, termios_p);
	struct termios plain = *termios_p;
	plain.c_cflag &= ~(PARENB | PARODD);
	return real_tcsetattr(fd, optional_actions, &plain);
}
