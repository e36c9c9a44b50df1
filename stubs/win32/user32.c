/* Linux stand-in for the Windows DLL user32.dll (stubs/win32): clipboard sequence and owner,
   window -> process, foreground window, global hotkey and message loop. Works on the X display
   named by DISPLAY: the sequence counts CLIPBOARD owner changes (XFixes), the owner is the X
   selection owner, a window's process its _NET_WM_PID and the foreground window the window
   manager's _NET_ACTIVE_WINDOW. Without a display, and for the global hotkey which the program
   can't claim here, calls answer as Windows does when they fail. */
#include "win32.h"

#include <pthread.h>
#include <stdlib.h>
#include <X11/Xatom.h>
#include <X11/Xlib.h>
#include <X11/extensions/Xfixes.h>

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *dpy;
static int tried, dead, fixes_event = -1;
static DWORD seq;
static Atom clipboard, net_wm_pid, net_active_window;

static int ignore_error(Display *d, XErrorEvent *e) { (void)d; (void)e; return 0; } /* e.g. BadWindow: window gone */
static int io_error(Display *d) { (void)d; dead = 1; return 0; }                       /* connection lost */
static void io_exit(Display *d, void *data) { (void)d; (void)data; }                    /* instead of exit() */

/* The display, opened on first use; NULL without one. Call with lock held. */
static Display *display(void)
{
    if (dead) return NULL;
    if (tried) return dpy;
    tried = 1;
    if (!getenv("DISPLAY") || !(dpy = XOpenDisplay(NULL))) return NULL;
    XSetErrorHandler(ignore_error);
    XSetIOErrorHandler(io_error);
    XSetIOErrorExitHandler(dpy, io_exit, NULL);
    clipboard = XInternAtom(dpy, "CLIPBOARD", False);
    net_wm_pid = XInternAtom(dpy, "_NET_WM_PID", False);
    net_active_window = XInternAtom(dpy, "_NET_ACTIVE_WINDOW", False);
    int error_base;
    if (XFixesQueryExtension(dpy, &fixes_event, &error_base))
        XFixesSelectSelectionInput(dpy, DefaultRootWindow(dpy), clipboard,
            XFixesSetSelectionOwnerNotifyMask | XFixesSelectionWindowDestroyNotifyMask | XFixesSelectionClientCloseNotifyMask);
    else fixes_event = -1;
    return dpy;
}

/* One 32-bit item (CARDINAL or WINDOW) of a window property; 0 when absent. Call with lock held. */
static unsigned long property(Display *d, Window w, Atom name, Atom type)
{
    Atom actual;
    int format;
    unsigned long n, after, v = 0;
    unsigned char *data = NULL;
    if (XGetWindowProperty(d, w, name, 0, 1, False, type, &actual, &format, &n, &after, &data) == Success
        && data && actual == type && format == 32 && n == 1)
        v = *(unsigned long *)data;             /* format 32 items are longs in Xlib */
    if (data) XFree(data);
    return dead ? 0 : v;
}

/* Counts clipboard changes: each new owner (or owner gone) of the CLIPBOARD selection. */
EXPORT DWORD GetClipboardSequenceNumber(void)
{
    pthread_mutex_lock(&lock);
    Display *d = display();
    while (d && fixes_event >= 0 && !dead && XPending(d) > 0) {
        XEvent ev;
        XNextEvent(d, &ev);
        if (ev.type == fixes_event + XFixesSelectionNotify) seq++;
    }
    DWORD v = seq;
    pthread_mutex_unlock(&lock);
    return v;
}

EXPORT HWND GetClipboardOwner(void)
{
    pthread_mutex_lock(&lock);
    Display *d = display();
    Window w = d ? XGetSelectionOwner(d, clipboard) : None;
    if (dead) w = None;
    pthread_mutex_unlock(&lock);
    return (HWND)w;
}

/* The process of a window from its _NET_WM_PID; returns its main thread id (= pid on Linux), 0 if unknown. */
EXPORT DWORD GetWindowThreadProcessId(HWND hwnd, DWORD *pid)
{
    pthread_mutex_lock(&lock);
    Display *d = display();
    DWORD p = d && hwnd ? (DWORD)property(d, (Window)hwnd, net_wm_pid, XA_CARDINAL) : 0;
    pthread_mutex_unlock(&lock);
    if (pid) *pid = p;
    return p;
}

/* The window manager's active window; NULL without a display or a window manager that names one. */
EXPORT HWND GetForegroundWindow(void)
{
    pthread_mutex_lock(&lock);
    Display *d = display();
    HWND w = d ? (HWND)property(d, DefaultRootWindow(d), net_active_window, XA_WINDOW) : 0;
    pthread_mutex_unlock(&lock);
    return w;
}

/* No global hotkey can be claimed here: FALSE, as when another program holds it. */
EXPORT BOOL RegisterHotKey(HWND hwnd, int id, unsigned modifiers, unsigned vk)
{
    (void)hwnd; (void)id; (void)modifiers; (void)vk;
    return 0;
}

/* There is no message queue to read: -1, the error answer, which ends a message loop. */
EXPORT BOOL GetMessageW(void *msg, HWND hwnd, unsigned min, unsigned max)
{
    (void)msg; (void)hwnd; (void)min; (void)max;
    return -1;
}
