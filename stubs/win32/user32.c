/* Linux stand-in for the Windows DLL user32.dll (stubs/win32): clipboard sequence and owner,
   window -> process, foreground window, global hotkey and message loop. Works on the X display
   named by DISPLAY: the sequence counts CLIPBOARD owner changes (XFixes), the owner is the X
   selection owner, a window's process its _NET_WM_PID (else the pid the X Resource extension
   knows for the client that made it, or the child holding that client's connection once that
   process forked and exited) and the foreground window the window
   manager's _NET_ACTIVE_WINDOW. Without a display, and for the global hotkey which the program
   can't claim here, calls answer as Windows does when they fail. */
#define _GNU_SOURCE
#include "win32.h"

#include <dirent.h>
#include <errno.h>
#include <pthread.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <linux/netlink.h>
#include <linux/rtnetlink.h>
#include <linux/sock_diag.h>
#include <linux/unix_diag.h>
#include <sys/socket.h>
#include <X11/Xatom.h>
#include <X11/Xlib.h>
#include <X11/extensions/Xfixes.h>
#include <X11/extensions/XRes.h>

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

static int cmp_u32(const void *a, const void *b)
{
    uint32_t x = *(const uint32_t *)a, y = *(const uint32_t *)b;
    return x < y ? -1 : x > y;
}

/* A client whose process forked and exited (xclip serves the clipboard that way) lives on in the
   forked child, which fork gave the next free pid: the lowest pid above the one that connected
   that holds a connection to the X server. The kernel's unix socket diagnostics name the server's
   ends (bound under .X11-unix) and each socket's peer. 0 if there is none. */
static DWORD forked_holder(DWORD connected)
{
    struct { struct nlmsghdr nlh; struct unix_diag_req req; } ask = {
        { sizeof ask, SOCK_DIAG_BY_FAMILY, NLM_F_REQUEST | NLM_F_DUMP, 0, 0 },
        { .sdiag_family = AF_UNIX, .udiag_states = ~0u, .udiag_show = UDIAG_SHOW_NAME | UDIAG_SHOW_PEER },
    };
    int nl = socket(AF_NETLINK, SOCK_RAW | SOCK_CLOEXEC, NETLINK_SOCK_DIAG);
    if (nl < 0) return 0;
    uint32_t *ino = NULL, *peer = NULL, *xs = NULL;   /* every socket and its peer; the server's ends */
    size_t n = 0, nx = 0, cap = 0;
    int done = send(nl, &ask, sizeof ask, 0) < 0;
    char buf[32768];
    while (!done) {
        ssize_t len = recv(nl, buf, sizeof buf, 0);
        if (len <= 0) break;
        for (struct nlmsghdr *h = (struct nlmsghdr *)buf; NLMSG_OK(h, len); h = NLMSG_NEXT(h, len)) {
            if (h->nlmsg_type != SOCK_DIAG_BY_FAMILY) { done = 1; break; }
            if (n == cap) {
                cap = cap * 2 + 256;
                uint32_t *a = realloc(ino, cap * 4), *b = a ? realloc(peer, cap * 4) : NULL, *c = b ? realloc(xs, cap * 4) : NULL;
                if (a) ino = a;
                if (b) peer = b;
                if (!c) { done = 1; break; }
                xs = c;
            }
            struct unix_diag_msg *u = NLMSG_DATA(h);
            int rest = (int)(h->nlmsg_len - NLMSG_LENGTH(sizeof *u));
            ino[n] = u->udiag_ino;
            peer[n] = 0;
            for (struct rtattr *a = (struct rtattr *)(u + 1); RTA_OK(a, rest); a = RTA_NEXT(a, rest))
                if (a->rta_type == UNIX_DIAG_PEER) peer[n] = *(uint32_t *)RTA_DATA(a);
                else if (a->rta_type == UNIX_DIAG_NAME && memmem(RTA_DATA(a), RTA_PAYLOAD(a), "/.X11-unix/X", 12))
                    xs[nx++] = u->udiag_ino;
            n++;
        }
    }
    close(nl);
    /* The clients' ends: sockets whose peer is one of the server's. */
    size_t nc = 0;
    qsort(xs, nx, 4, cmp_u32);
    for (size_t i = 0; i < n; i++)
        if (peer[i] && bsearch(&peer[i], xs, nx, 4, cmp_u32)) ino[nc++] = ino[i];
    qsort(ino, nc, 4, cmp_u32);
    DWORD best = 0;
    DIR *proc = nc ? opendir("/proc") : NULL;
    struct dirent *p;
    while (proc && (p = readdir(proc))) {
        DWORD pid = (DWORD)strtoul(p->d_name, NULL, 10);
        if (pid <= connected || (best && pid >= best)) continue;
        char dir[64], link[64];
        snprintf(dir, sizeof dir, "/proc/%u/fd", pid);
        DIR *fds = opendir(dir);
        struct dirent *f;
        while (fds && (f = readdir(fds))) {
            ssize_t len = readlinkat(dirfd(fds), f->d_name, link, sizeof link - 1);
            if (len < 9 || memcmp(link, "socket:[", 8)) continue;
            link[len] = 0;
            uint32_t key = (uint32_t)strtoul(link + 8, NULL, 10);
            if (bsearch(&key, ino, nc, 4, cmp_u32)) { best = pid; break; }
        }
        if (fds) closedir(fds);
    }
    if (proc) closedir(proc);
    free(ino); free(peer); free(xs);
    return best;
}

/* The pid of the X client that made a window, from the X Resource extension, or of the forked
   child now holding its connection; 0 if unknown. Call with lock held. */
static DWORD client_pid(Display *d, Window w)
{
    XResClientIdSpec spec = { w, XRES_CLIENT_ID_PID_MASK };
    long n = 0;
    XResClientIdValue *ids = NULL;
    pid_t p = 0;
    if (XResQueryClientIds(d, 1, &spec, &n, &ids) == Success)
        for (long i = 0; i < n && p <= 0; i++) p = XResGetClientPid(&ids[i]);
    if (ids) XResClientIdsDestroy(n, ids);
    if (dead || p <= 0) return 0;
    return kill(p, 0) == 0 || errno == EPERM ? (DWORD)p : forked_holder((DWORD)p);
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

/* The process of a window from its _NET_WM_PID, else its client's pid; returns its main thread id (= pid on Linux), 0 if unknown. */
EXPORT DWORD GetWindowThreadProcessId(HWND hwnd, DWORD *pid)
{
    pthread_mutex_lock(&lock);
    Display *d = display();
    DWORD p = d && hwnd ? (DWORD)property(d, (Window)hwnd, net_wm_pid, XA_CARDINAL) : 0;
    if (d && hwnd && !p) p = client_pid(d, (Window)hwnd);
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
