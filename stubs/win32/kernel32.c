/* Linux stand-in for the Windows DLL kernel32.dll (stubs/win32): OpenProcess,
   QueryFullProcessImageNameW, CloseHandle, GetCurrentProcess, IsDebuggerPresent and
   CheckRemoteDebuggerPresent. A process handle holds an open /proc/PID directory, so like a
   Windows handle it keeps referring to that process even if its pid is reused; image paths come
   from /proc/PID/exe and debuggers from the TracerPid line of /proc/PID/status. */
#include "win32.h"

#include <fcntl.h>
#include <limits.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define CURRENT_PROCESS ((HANDLE)(intptr_t)-1)

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static unsigned char *owned;     /* owned[fd]: fd was opened by OpenProcess */
static size_t owned_len;

/* Handles are the fd times 4 plus 4: never NULL, multiples of 4 as on Windows. */
static HANDLE to_handle(int fd) { return (HANDLE)(intptr_t)(fd * 4 + 4); }

/* The /proc directory fd a handle stands for, AT_FDCWD-relative "self" for the pseudo handle, -1 if none. */
static int proc_dir(HANDLE h, const char **prefix)
{
    *prefix = "";
    if (h == CURRENT_PROCESS) { *prefix = "/proc/self/"; return AT_FDCWD; }
    intptr_t v = (intptr_t)h;
    if (v < 4 || v % 4) return -1;
    int fd = (int)(v / 4 - 1);
    pthread_mutex_lock(&lock);
    int ok = (size_t)fd < owned_len && owned[fd];
    pthread_mutex_unlock(&lock);
    return ok ? fd : -1;
}

/* A numeric field ("Tgid:", "TracerPid:") of the status file under dir; -1 if unreadable. */
static long status_field(int dir, const char *prefix, const char *field)
{
    char path[64], line[256];
    snprintf(path, sizeof path, "%sstatus", prefix);
    int fd = openat(dir, path, O_RDONLY | O_CLOEXEC);
    if (fd < 0) return -1;
    FILE *f = fdopen(fd, "r");
    if (!f) { close(fd); return -1; }
    long v = -1;
    size_t len = strlen(field);
    while (fgets(line, sizeof line, f))
        if (!strncmp(line, field, len)) { v = strtol(line + len, NULL, 10); break; }
    fclose(f);
    return v;
}

EXPORT HANDLE OpenProcess(DWORD access, BOOL inherit, DWORD pid)
{
    (void)access; (void)inherit;
    char path[32];
    snprintf(path, sizeof path, "/proc/%u", pid);
    int fd = pid ? open(path, O_RDONLY | O_DIRECTORY | O_CLOEXEC) : -1;
    if (fd < 0) return NULL;
    /* /proc also answers for thread ids; only a process (thread group leader) opens. */
    if (status_field(fd, "", "Tgid:") != (long)pid) { close(fd); return NULL; }
    pthread_mutex_lock(&lock);
    if ((size_t)fd >= owned_len) {
        size_t len = (size_t)fd * 2 + 16;
        unsigned char *grown = realloc(owned, len);
        if (!grown) { pthread_mutex_unlock(&lock); close(fd); return NULL; }
        memset(grown + owned_len, 0, len - owned_len);
        owned = grown; owned_len = len;
    }
    owned[fd] = 1;
    pthread_mutex_unlock(&lock);
    return to_handle(fd);
}

EXPORT BOOL CloseHandle(HANDLE h)
{
    if (h == CURRENT_PROCESS) return 1;
    const char *prefix;
    int fd = proc_dir(h, &prefix);
    if (fd < 0) return 0;
    pthread_mutex_lock(&lock);
    owned[fd] = 0;
    pthread_mutex_unlock(&lock);
    return close(fd) == 0;
}

EXPORT HANDLE GetCurrentProcess(void) { return CURRENT_PROCESS; }

/* Full path of the process' executable as UTF-16; *size: buffer length in, characters written out. */
EXPORT BOOL QueryFullProcessImageNameW(HANDLE h, DWORD flags, WCHAR *name, DWORD *size)
{
    (void)flags;                 /* Linux has one namespace: native and Win32 forms are the same */
    const char *prefix;
    int dir = proc_dir(h, &prefix);
    if ((dir < 0 && dir != AT_FDCWD) || !name || !size || !*size) return 0;
    char link[64], path[PATH_MAX];
    snprintf(link, sizeof link, "%sexe", prefix);
    ssize_t len = readlinkat(dir, link, path, sizeof path - 1);
    if (len <= 0) return 0;      /* gone, kernel thread or access denied */
    path[len] = 0;
    const char *deleted = " (deleted)";
    size_t dl = strlen(deleted);
    if ((size_t)len > dl && !strcmp(path + len - dl, deleted)) path[len - dl] = 0;
    long n = utf8_to_utf16(path, name, *size - 1);
    if (n < 0) return 0;
    name[n] = 0;
    *size = (DWORD)n;
    return 1;
}

EXPORT BOOL IsDebuggerPresent(void) { return status_field(AT_FDCWD, "/proc/self/", "TracerPid:") > 0; }

EXPORT BOOL CheckRemoteDebuggerPresent(HANDLE h, BOOL *present)
{
    const char *prefix;
    int dir = proc_dir(h, &prefix);
    if ((dir < 0 && dir != AT_FDCWD) || !present) return 0;
    long tracer = status_field(dir, prefix, "TracerPid:");
    if (tracer < 0) return 0;
    *present = tracer > 0;
    return 1;
}
