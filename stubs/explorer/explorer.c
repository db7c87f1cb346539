/*
 * Stand-in for the Windows file explorer (explorer.exe), which is not on this machine.
 * One top-level X window of class CabinetWClass whose title is its argument (the folder path),
 * listing the names in that folder when it exists. It exits on WM_DELETE_WINDOW, as a window
 * manager's close sends it, and when its window is destroyed.
 */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <dirent.h>
#include <string.h>
#include <unistd.h>

static void draw(Display *d, Window w, const char *path)
{
	GC gc = DefaultGC(d, DefaultScreen(d));
	DIR *dir = opendir(path);
	struct dirent *e;
	int y = 16;

	XClearWindow(d, w);
	if (!dir)
		return;
	while ((e = readdir(dir)) != NULL) {
		if (e->d_name[0] == '.')
			continue;
		XDrawString(d, w, gc, 8, y, e->d_name, strlen(e->d_name));
		y += 14;
	}
	closedir(dir);
}

int main(int argc, char **argv)
{
	const char *path = argc > 1 ? argv[1] : "";
	Display *d = XOpenDisplay(NULL);
	XClassHint hint = { "CabinetWClass", "CabinetWClass" };
	Atom del;
	Window w, root, child;
	int x = 0, y = 0, wx, wy;
	unsigned int mask;
	long skip;

	if (!d)
		return 1;
	/* Windows does not give a new window the handle of one just closed, and the program keeps
	 * the handles it has seen. An X server gives a new client the ids of the last one to leave,
	 * so this window's id is taken at an offset from the process id. */
	for (skip = getpid() % 4096; skip > 0; skip--) {
		XAllocID(d);
		XNoOp(d);
	}
	/* The window opens beside the pointer, not under it: Mono follows the modifier keys from the
	 * key events it is sent, and a key let go over this window would never reach it. */
	XQueryPointer(d, DefaultRootWindow(d), &root, &child, &x, &y, &wx, &wy, &mask);
	w = XCreateSimpleWindow(d, DefaultRootWindow(d), x + 1, y + 1, 640, 480, 0,
		BlackPixel(d, DefaultScreen(d)), WhitePixel(d, DefaultScreen(d)));
	XSetClassHint(d, w, &hint);
	XStoreName(d, w, path);
	del = XInternAtom(d, "WM_DELETE_WINDOW", False);
	XSetWMProtocols(d, w, &del, 1);
	XSelectInput(d, w, ExposureMask | StructureNotifyMask);
	XMapWindow(d, w);
	for (;;) {
		XEvent ev;
		XNextEvent(d, &ev);
		if (ev.type == Expose && ev.xexpose.count == 0)
			draw(d, w, path);
		else if (ev.type == DestroyNotify || (ev.type == ClientMessage && (Atom)ev.xclient.data.l[0] == del))
			break;
	}
	XCloseDisplay(d);
	return 0;
}
