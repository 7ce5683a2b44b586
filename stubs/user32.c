/* Stand-in for the Windows API user32 (SetCursorPos, mouse_event), which the plug-in's MOUSE action calls:
   moves the X pointer and presses and releases its buttons, over Xlib and XTest. Mono loads it as
   libuser32.so from beside ThreeDConnexion.dll for DllImport("user32.dll") and DllImport("user32"). */
#include <X11/Xlib.h>
#include <X11/extensions/XTest.h>

static Display *display(void)
{
	static Display *d;
	if (!d)
		d = XOpenDisplay(NULL);
	return d;
}

int SetCursorPos(int x, int y)
{
	Display *d = display();
	if (!d)
		return 0;
	XWarpPointer(d, None, DefaultRootWindow(d), 0, 0, 0, 0, x, y);
	XFlush(d);
	return 1;
}

void mouse_event(int dwFlags, int dx, int dy, int cButtons, int dwExtraInfo)
{
	Display *d = display();
	if (!d)
		return;
	if (dwFlags & 0x2)
		XTestFakeButtonEvent(d, 1, True, CurrentTime);
	if (dwFlags & 0x4)
		XTestFakeButtonEvent(d, 1, False, CurrentTime);
	if (dwFlags & 0x8)
		XTestFakeButtonEvent(d, 3, True, CurrentTime);
	if (dwFlags & 0x10)
		XTestFakeButtonEvent(d, 3, False, CurrentTime);
	XFlush(d);
}
