/*
 * Stand-in for Windows' user32.dll under Mono (libuser32.so; the program's App.config maps
 * user32.dll to it). It exports the functions the program imports, and no others, doing their
 * work on the X server's windows: a Mono window handle is an X window id. Where a handle belongs
 * to this process's own Windows Forms controls, it asks the runtime through Mono's embedding API.
 * One X connection, guarded, since the key-polling thread and the UI thread both call in.
 */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/Xatom.h>
#include <X11/keysym.h>
#include <mono/metadata/appdomain.h>
#include <mono/metadata/class.h>
#include <mono/metadata/image.h>
#include <mono/metadata/object.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef intptr_t HWND;
typedef struct { int x, y; } POINT;
typedef int (*WNDENUMPROC)(HWND hwnd, intptr_t lParam);

#define GWL_STYLE -16
#define WS_OVERLAPPEDWINDOW_VISIBLE 0x10CF0000
#define WM_CLOSE 0x0010
#define TCM_HITTEST 0x130D

static Display *dpy;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static XErrorHandler previous_handler;

/* A window that goes while it is asked about is no window: errors on this connection are
 * dropped, and those on Mono's own go on to its handler. */
static int on_error(Display *display, XErrorEvent *error)
{
	return display == dpy ? 0 : previous_handler(display, error);
}

/* Takes the lock and hands out the one connection, opened on first use. */
static Display *x_begin(void)
{
	pthread_mutex_lock(&lock);
	if (!dpy) {
		dpy = XOpenDisplay(NULL);
		previous_handler = XSetErrorHandler(on_error);
	}
	return dpy;
}

static void x_end(void)
{
	XSync(dpy, False);
	pthread_mutex_unlock(&lock);
}

static Window root_of(HWND hwnd)
{
	return hwnd ? (Window)hwnd : DefaultRootWindow(dpy);
}

/* The parent of a window, or 0 where that is the desktop (the root window). */
static HWND parent_of(Window w)
{
	Window root, parent, *kids;
	unsigned int n;

	if (!XQueryTree(dpy, w, &root, &parent, &kids, &n))
		return 0;
	if (kids)
		XFree(kids);
	return parent == root ? 0 : (HWND)parent;
}

/* The deepest mapped window at a screen point, or 0 for the desktop. */
static HWND window_at(int x, int y)
{
	Window root = DefaultRootWindow(dpy), w = root, child;
	int cx, cy;

	while (XTranslateCoordinates(dpy, root, w, x, y, &cx, &cy, &child) && child != None)
		w = child;
	return w == root ? 0 : (HWND)w;
}

/* NULL matches anything; otherwise the texts must be equal, a missing one being empty. */
static int text_matches(const char *wanted, const char *have)
{
	return wanted == NULL || strcmp(wanted, have ? have : "") == 0;
}

static int window_matches(Window w, const char *cls, const char *title)
{
	XClassHint hint = { NULL, NULL };
	char *name = NULL;
	int ok;

	XGetClassHint(dpy, w, &hint);
	XFetchName(dpy, w, &name);
	ok = text_matches(cls, hint.res_class) && text_matches(title, name);
	if (hint.res_name)
		XFree(hint.res_name);
	if (hint.res_class)
		XFree(hint.res_class);
	if (name)
		XFree(name);
	return ok;
}

static int has_wm_state(Window w)
{
	Atom type = None;
	int format;
	unsigned long n, after;
	unsigned char *data = NULL;

	XGetWindowProperty(dpy, w, XInternAtom(dpy, "WM_STATE", False), 0, 0, False, AnyPropertyType,
		&type, &format, &n, &after, &data);
	if (data)
		XFree(data);
	return type != None;
}

/* A top-level window as the program knows it: the window itself, or, inside a window
 * manager's frame, the child that the window manager gave WM_STATE. */
static Window client_of(Window w)
{
	Window root, parent, *kids, found = w;
	unsigned int i, n;

	if (has_wm_state(w) || !XQueryTree(dpy, w, &root, &parent, &kids, &n))
		return w;
	for (i = 0; i < n && found == w; i++) {
		if (has_wm_state(kids[i]))
			found = kids[i];
	}
	if (kids)
		XFree(kids);
	return found;
}

static void collect_descendants(Window w, Window **list, unsigned int *count, unsigned int *room)
{
	Window root, parent, *kids;
	unsigned int i, n;

	if (!XQueryTree(dpy, w, &root, &parent, &kids, &n))
		return;
	for (i = 0; i < n; i++) {
		if (*count == *room) {
			*room = *room ? *room * 2 : 64;
			*list = realloc(*list, *room * sizeof(Window));
		}
		(*list)[(*count)++] = kids[i];
		collect_descendants(kids[i], list, count, room);
	}
	if (kids)
		XFree(kids);
}

/* --- the runtime's side: this process's own Windows Forms controls --- */

static MonoClass *forms_class(const char *name)
{
	return mono_class_from_name(mono_image_loaded("System.Windows.Forms"), "System.Windows.Forms", name);
}

static MonoObject *invoke(const char *cls, const char *method, int nargs, void *obj, void **args)
{
	MonoObject *exc = NULL;
	return mono_runtime_invoke(mono_class_get_method_from_name(forms_class(cls), method, nargs), obj, args, &exc);
}

static MonoObject *control_from_handle(HWND hwnd)
{
	void *args[1] = { &hwnd };
	return invoke("Control", "FromHandle", 1, NULL, args);
}

/* --- the exports --- */

HWND SetParent(HWND child, HWND parent)
{
	MonoObject *control = control_from_handle(child);
	HWND old;

	x_begin();
	old = parent_of((Window)child);
	if (control == NULL)
		XReparentWindow(dpy, (Window)child, root_of(parent), 0, 0);
	x_end();
	if (control != NULL) {
		/* Mono draws its own windows: the control changes parent the Windows Forms way. */
		mono_bool topLevel = 0;
		void *args[1] = { &topLevel };
		if (mono_object_isinst(control, forms_class("Form")))
			invoke("Form", "set_TopLevel", 1, control, args);
		args[0] = parent ? control_from_handle(parent) : NULL;
		invoke("Control", "set_Parent", 1, control, args);
	}
	return old;
}

HWND GetParent(HWND hwnd)
{
	HWND parent;

	x_begin();
	parent = parent_of((Window)hwnd);
	x_end();
	return parent;
}

intptr_t SendMessage(HWND hwnd, int msg, intptr_t wParam, intptr_t lParam)
{
	MonoObject *tabs, *count, *rect;
	POINT *pt = (POINT *)lParam;
	int i;

	if (msg != TCM_HITTEST || (tabs = control_from_handle(hwnd)) == NULL)
		return 0;
	/* Mono's TabControl has no native part: its own TabCount and GetTabRect answer. A call that
	 * throws (a page gone meanwhile) gives no object, and no tab. */
	if ((count = invoke("TabControl", "get_TabCount", 0, tabs, NULL)) == NULL)
		return -1;
	for (i = 0; i < *(int *)mono_object_unbox(count); i++) {
		void *args[1] = { &i };
		int *r;
		if ((rect = invoke("TabControl", "GetTabRect", 1, tabs, args)) == NULL)
			return -1;
		r = mono_object_unbox(rect);
		if (pt->x >= r[0] && pt->x < r[0] + r[2] && pt->y >= r[1] && pt->y < r[1] + r[3])
			return i;
	}
	return -1;
}

int PostMessage(HWND hwnd, unsigned int msg, intptr_t wParam, intptr_t lParam)
{
	XEvent ev;

	if (msg != WM_CLOSE)
		return 0;
	x_begin();
	memset(&ev, 0, sizeof ev);
	ev.xclient.type = ClientMessage;
	ev.xclient.window = (Window)hwnd;
	ev.xclient.message_type = XInternAtom(dpy, "WM_PROTOCOLS", False);
	ev.xclient.format = 32;
	ev.xclient.data.l[0] = XInternAtom(dpy, "WM_DELETE_WINDOW", False);
	ev.xclient.data.l[1] = CurrentTime;
	XSendEvent(dpy, (Window)hwnd, False, NoEventMask, &ev);
	x_end();
	return 1;
}

int MoveWindow(HWND hwnd, int x, int y, int cx, int cy, int repaint)
{
	x_begin();
	XMoveResizeWindow(dpy, (Window)hwnd, x, y, cx > 0 ? cx : 1, cy > 0 ? cy : 1);
	x_end();
	return 1;
}

int ShowWindow(HWND hwnd, int cmd)
{
	x_begin();
	XMapWindow(dpy, (Window)hwnd);
	x_end();
	return 1;
}

/* GWL_STYLE is kept on the window itself, in a property of its own. */
intptr_t GetWindowLong(HWND hwnd, int index)
{
	Atom type;
	int format;
	unsigned long n, after;
	unsigned char *data = NULL;
	intptr_t style = WS_OVERLAPPEDWINDOW_VISIBLE;

	if (index != GWL_STYLE)
		return 0;
	x_begin();
	if (XGetWindowProperty(dpy, (Window)hwnd, XInternAtom(dpy, "_USER32_GWL_STYLE", False), 0, 1, False,
			XA_CARDINAL, &type, &format, &n, &after, &data) == Success && n == 1)
		style = (intptr_t)*(long *)data;
	if (data)
		XFree(data);
	x_end();
	return style;
}

intptr_t SetWindowLongPtr(HWND hwnd, int index, intptr_t value)
{
	intptr_t old = GetWindowLong(hwnd, index);
	long style = (long)value;

	if (index != GWL_STYLE)
		return 0;
	x_begin();
	XChangeProperty(dpy, (Window)hwnd, XInternAtom(dpy, "_USER32_GWL_STYLE", False), XA_CARDINAL, 32,
		PropModeReplace, (unsigned char *)&style, 1);
	x_end();
	return old;
}

int SetWindowLong(HWND hwnd, int index, int value)
{
	return (int)SetWindowLongPtr(hwnd, index, value);
}

int GetWindowText(HWND hwnd, char *text, int max)
{
	char *name = NULL;
	int len = 0;

	if (max <= 0)
		return 0;
	x_begin();
	if (XFetchName(dpy, (Window)hwnd, &name) && name) {
		len = strlen(name) < (size_t)max ? (int)strlen(name) : max - 1;
		memcpy(text, name, len);
		XFree(name);
	}
	text[len] = '\0';
	x_end();
	return len;
}

/* Searches the parent's direct children (the top-level windows when parent is 0) after childAfter. */
HWND FindWindowEx(HWND parent, HWND childAfter, const char *cls, const char *title)
{
	Window root, up, *kids;
	unsigned int i, n;
	HWND found = 0;
	int started = childAfter == 0;

	x_begin();
	if (XQueryTree(dpy, root_of(parent), &root, &up, &kids, &n)) {
		for (i = 0; i < n && !found; i++) {
			Window w = parent ? kids[i] : client_of(kids[i]);
			if (!started)
				started = (HWND)w == childAfter;
			else if (window_matches(w, cls, title))
				found = (HWND)w;
		}
		if (kids)
			XFree(kids);
	}
	x_end();
	return found;
}

/* Every descendant of parent, until the callback returns false. */
int EnumChildWindows(HWND parent, WNDENUMPROC callback, intptr_t lParam)
{
	Window *list = NULL;
	unsigned int i, count = 0, room = 0;

	x_begin();
	collect_descendants(root_of(parent), &list, &count, &room);
	x_end();
	for (i = 0; i < count && callback((HWND)list[i], lParam); i++)
		;
	free(list);
	return 1;
}

/* The input-focus window; when focus follows the pointer (also where it is the root window, as
 * after a focused menu has gone), the window under the pointer. */
HWND GetForegroundWindow(void)
{
	Window focus, root, child;
	int revert, x, y, wx, wy;
	unsigned int mask;
	HWND hwnd;

	x_begin();
	XGetInputFocus(dpy, &focus, &revert);
	hwnd = (HWND)focus;
	if (focus == None || focus == PointerRoot || focus == DefaultRootWindow(dpy)) {
		XQueryPointer(dpy, DefaultRootWindow(dpy), &root, &child, &x, &y, &wx, &wy, &mask);
		hwnd = window_at(x, y);
	}
	x_end();
	return hwnd;
}

HWND WindowFromPhysicalPoint(POINT pt)
{
	HWND hwnd;

	x_begin();
	hwnd = window_at(pt.x, pt.y);
	x_end();
	return hwnd;
}

static int key_down(const char keys[32], KeySym sym)
{
	KeyCode code = sym ? XKeysymToKeycode(dpy, sym) : 0;
	return code && (keys[code / 8] >> (code % 8)) & 1;
}

/* The high bit is set while the key is down, read from the keymap. */
short GetAsyncKeyState(int vk)
{
	KeySym first = 0, second = 0;
	char keys[32];
	int down;

	switch (vk) {
	case 0x11: first = XK_Control_L; second = XK_Control_R; break;	/* VK_CONTROL */
	case 'T': first = XK_t; break;
	case 'B': first = XK_b; break;
	case 0x25: first = XK_Left; break;				/* VK_LEFT */
	case 0x27: first = XK_Right; break;				/* VK_RIGHT */
	case 0xA4: first = XK_Alt_L; break;				/* VK_LMENU */
	case 0xA5: first = XK_Alt_R; break;				/* VK_RMENU */
	}
	x_begin();
	XQueryKeymap(dpy, keys);
	down = key_down(keys, first) || key_down(keys, second);
	x_end();
	return down ? (short)0x8000 : 0;
}
