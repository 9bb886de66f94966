/*
 * Stand-in for Windows' user32.dll and winmm.dll, for running BasicRemote under Mono on X11.
 * Built as libuser32.so and libwinmm.so beside BasicRemote.exe (see src/BasicRemote.csproj), it
 * holds only the functions the program imports. A window handle here is the X window id that
 * Mono's WinForms hands out.
 */
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <stdint.h>

static Display *display(void)
{
	static Display *d;
	if (!d) d = XOpenDisplay(NULL);
	return d;
}

/* The child of the root window that holds this one: what a window manager would move. */
static Window top_level(Display *d, Window w)
{
	for (;;) {
		Window root, parent, *kids = NULL;
		unsigned int n;
		if (!XQueryTree(d, w, &root, &parent, &kids, &n)) return w;
		if (kids) XFree(kids);
		if (parent == root || parent == 0) return w;
		w = parent;
	}
}

enum { SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2 };

int SetWindowPos(intptr_t hwnd, intptr_t after, int x, int y, int cx, int cy, unsigned int flags)
{
	Display *d = display();
	if (!d || !hwnd) return 0;
	Window w = top_level(d, (Window)hwnd);
	if (!(flags & SWP_NOMOVE)) XMoveWindow(d, w, x, y);
	if (!(flags & SWP_NOSIZE) && cx > 0 && cy > 0) XResizeWindow(d, w, cx, cy);
	XRaiseWindow(d, w);
	XFlush(d);
	return 1;
}

int SetForegroundWindow(intptr_t hwnd)
{
	Display *d = display();
	if (!d || !hwnd) return 0;
	XSetInputFocus(d, (Window)hwnd, RevertToParent, CurrentTime);
	XFlush(d);
	return 1;
}

/* No blank cursor is made: the caller then keeps the arrow. */
intptr_t CreateCursor(intptr_t inst, int x, int y, int w, int h, const void *and_plane, const void *xor_plane)
{
	return 0;
}

/* Synthetic keys are only sent on Windows to be allowed the foreground; X needs none. */
unsigned int SendInput(unsigned int count, const void *inputs, int size)
{
	return count;
}

/* Bit 15 while the key is down, read from X's keymap. */
short GetAsyncKeyState(int vk)
{
	KeySym sym;
	switch (vk) {
	case 0x1B: sym = XK_Escape; break;
	case 0x26: sym = XK_Up; break;
	case 0x28: sym = XK_Down; break;
	case 0x57: sym = XK_w; break;
	case 0x53: sym = XK_s; break;
	default: return 0;
	}
	Display *d = display();
	if (!d) return 0;
	char keys[32];
	XQueryKeymap(d, keys);
	KeyCode code = XKeysymToKeycode(d, sym);
	return (keys[code / 8] & (1 << (code % 8))) ? (short)0x8000 : 0;
}

unsigned int timeBeginPeriod(unsigned int ms) { return 0; }
unsigned int timeEndPeriod(unsigned int ms) { return 0; }
