/* Stand-in for the Windows side of src/Native.cs, for running CPU Guard under Mono off Windows.
 * Built by CpuGuard.csproj on a non-Windows machine only; stubs/CpuGuard.exe.config sends
 * kernel32.dll, user32.dll and ntdll.dll here. It exports exactly the functions Native declares
 * and does their work on this machine: processes from /proc, windows from the X display.
 * What has no counterpart here (job CPU caps, EcoQoS, event hooks, messages) is accepted and
 * does nothing. A failure puts the Windows error code in errno, which Mono hands to
 * Marshal.GetLastWin32Error(). */
#include <dirent.h>
#include <errno.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <sys/resource.h>
#include <X11/Xlib.h>
#include <X11/Xatom.h>

#define ERROR_ACCESS_DENIED 5
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_NO_MORE_FILES 18
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define PROCESS_QUERY_INFORMATION 0x400
#define PROCESS_QUERY_LIMITED_INFORMATION 0x1000
/* FILETIMEs count 100 ns from 1601; Unix time starts this many seconds later. */
#define EPOCH_1601 11644473600LL

typedef uint16_t WCHAR;

typedef struct
{
    uint32_t dwSize, cntUsage, th32ProcessID;
    void *th32DefaultHeapID;
    uint32_t th32ModuleID, cntThreads, th32ParentProcessID;
    int32_t pcPriClassBase;
    uint32_t dwFlags;
    WCHAR szExeFile[260];
} PROCESSENTRY32W;

typedef struct
{
    uint32_t cb, PageFaultCount;
    size_t PeakWorkingSetSize, WorkingSetSize, QuotaPeakPagedPoolUsage, QuotaPagedPoolUsage,
        QuotaPeakNonPagedPoolUsage, QuotaNonPagedPoolUsage, PagefileUsage, PeakPagefileUsage, PrivateUsage;
} PROCESS_MEMORY_COUNTERS_EX;

typedef struct
{
    uint32_t dwLength, dwMemoryLoad;
    uint64_t ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual,
        ullAvailVirtual, ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

/* Handles: a process handle is (pid << 2) | 1 and a job handle (slot << 2) | 2, so neither can
 * be taken for a snapshot, which is a malloc'd (aligned) pointer. */
#define INDEX(h) ((int)((intptr_t)(h) >> 2))
#define IS_PROC(h) (((intptr_t)(h) & 3) == 1)
#define IS_JOB(h) (((intptr_t)(h) & 3) == 2)

typedef struct
{
    int count, next;
    int pids[];
} Snapshot;

/* Job objects have no counterpart here: their CPU cap is kept and reported as set. The table
 * grows as Windows' handles do: CPU Guard keeps a job for each pid it limited. */
static struct job
{
    int used;
    uint32_t flags, rate;
} *jobs;
static int njobs;

static int fail(int code)
{
    errno = code;
    return 0;
}

/* The Windows code for the errno a failed call on a process left. */
static int win_error(void)
{
    return errno == EPERM || errno == EACCES ? ERROR_ACCESS_DENIED : ERROR_INVALID_PARAMETER;
}

static long long ticks_to_ft(unsigned long long ticks)
{
    return (long long)(ticks * (10000000ULL / sysconf(_SC_CLK_TCK)));
}

/* UTF-8 to UTF-16, cut at n - 1 units and ended with a 0; returns the units written. */
static int to_utf16(const char *s, WCHAR *out, int n)
{
    int k = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p && k < n - 1)
    {
        unsigned c = *p++;
        /* Beyond the first 65536 code points: a surrogate pair, cut whole. */
        if (c >= 0xf0 && p[0] && p[1] && p[2])
        {
            if (k >= n - 2)
                break;
            c = (((c & 0x07) << 18) | ((p[0] & 0x3f) << 12) | ((p[1] & 0x3f) << 6) | (p[2] & 0x3f)) - 0x10000;
            p += 3;
            out[k++] = (WCHAR)(0xd800 | (c >> 10));
            c = 0xdc00 | (c & 0x3ff);
        }
        else if (c >= 0xe0 && p[0] && p[1])
        {
            c = ((c & 0x0f) << 12) | ((p[0] & 0x3f) << 6) | (p[1] & 0x3f);
            p += 2;
        }
        else if (c >= 0xc0 && p[0])
            c = ((c & 0x1f) << 6) | (*p++ & 0x3f);
        out[k++] = (WCHAR)c;
    }
    out[k] = 0;
    return k;
}

/* The fields of /proc/PID/stat after the command name: ppid, utime, stime, starttime. */
static int read_stat(int pid, int *ppid, unsigned long long *utime, unsigned long long *stime,
                     unsigned long long *start, char *comm)
{
    char path[64], buf[1024];
    snprintf(path, sizeof path, "/proc/%d/stat", pid);
    FILE *f = fopen(path, "r");
    if (!f)
        return fail(ERROR_INVALID_PARAMETER);
    size_t n = fread(buf, 1, sizeof buf - 1, f);
    fclose(f);
    buf[n] = 0;
    char *open = strchr(buf, '('), *close = strrchr(buf, ')');
    if (!open || !close)
        return fail(ERROR_INVALID_PARAMETER);
    if (comm)
    {
        *close = 0;
        snprintf(comm, 256, "%s", open + 1);
    }
    return sscanf(close + 2, "%*c %d %*d %*d %*d %*d %*u %*u %*u %*u %*u %llu %llu %*d %*d %*d %*d %*d %*d %llu",
                  ppid, utime, stime, start) == 4 || fail(ERROR_INVALID_PARAMETER);
}

/* The executable's path, as Windows gives it for a process. */
static int exe_path(int pid, char *out, size_t n)
{
    char link[64];
    snprintf(link, sizeof link, "/proc/%d/exe", pid);
    ssize_t len = readlink(link, out, n - 1);
    if (len < 0)
        return fail(win_error());
    out[len] = 0;
    /* Linux marks a replaced or deleted file; Windows keeps the name it was started from. */
    if (len > 10 && strcmp(out + len - 10, " (deleted)") == 0)
        out[len - 10] = 0;
    return 1;
}

static int alive(void *h)
{
    return (IS_PROC(h) && kill(INDEX(h), 0) == 0) || fail(IS_PROC(h) ? win_error() : ERROR_INVALID_PARAMETER);
}

/* Processes */

void *CreateToolhelp32Snapshot(uint32_t flags, uint32_t pid)
{
    int cap = 256;
    Snapshot *s = malloc(sizeof(Snapshot) + cap * sizeof(int));
    DIR *d = opendir("/proc");
    if (!s || !d)
    {
        free(s);
        if (d)
            closedir(d);
        errno = ERROR_NOT_ENOUGH_MEMORY;
        return (void *)-1;
    }
    s->count = s->next = 0;
    struct dirent *e;
    while ((e = readdir(d)))
    {
        int id = atoi(e->d_name);
        if (id <= 0)
            continue;
        if (s->count == cap)
        {
            cap *= 2;
            s = realloc(s, sizeof(Snapshot) + cap * sizeof(int));
        }
        s->pids[s->count++] = id;
    }
    closedir(d);
    return s;
}

int Process32NextW(void *snap, PROCESSENTRY32W *entry)
{
    Snapshot *s = snap;
    /* A process may end between the snapshot and this call: it is skipped. */
    while (s->next < s->count)
    {
        int pid = s->pids[s->next++], ppid;
        unsigned long long ut, st, start;
        char comm[256], path[4096];
        if (!read_stat(pid, &ppid, &ut, &st, &start, comm))
            continue;
        memset(entry, 0, sizeof *entry);
        entry->dwSize = sizeof *entry;
        entry->th32ProcessID = pid;
        entry->th32ParentProcessID = ppid;
        /* The executable's file name; when it can't be read, the command name. */
        const char *slash = exe_path(pid, path, sizeof path) ? strrchr(path, '/') : NULL;
        to_utf16(slash ? slash + 1 : comm, entry->szExeFile, 260);
        return 1;
    }
    return fail(ERROR_NO_MORE_FILES);
}

int Process32FirstW(void *snap, PROCESSENTRY32W *entry)
{
    ((Snapshot *)snap)->next = 0;
    return Process32NextW(snap, entry);
}

void *OpenProcess(uint32_t rights, int inherit, int pid)
{
    char path[64];
    snprintf(path, sizeof path, "/proc/%d", pid);
    if (pid <= 0 || access(path, F_OK) != 0)
        return (void *)(intptr_t)fail(ERROR_INVALID_PARAMETER);
    /* Anyone may query a process; changing it takes the right to signal it. */
    if ((rights & ~(PROCESS_QUERY_INFORMATION | PROCESS_QUERY_LIMITED_INFORMATION)) && kill(pid, 0) != 0)
        return (void *)(intptr_t)fail(win_error());
    return (void *)(((intptr_t)pid << 2) | 1);
}

int CloseHandle(void *h)
{
    if (IS_JOB(h) && INDEX(h) < njobs)
        jobs[INDEX(h)].used = 0;
    else if (!IS_PROC(h) && h && h != (void *)-1)
        free(h);
    return 1;
}

int GetProcessTimes(void *h, long long *creation, long long *exit, long long *kernel, long long *user)
{
    static long long boot = -1;
    int ppid;
    unsigned long long ut, st, start;
    if (!IS_PROC(h) || !read_stat(INDEX(h), &ppid, &ut, &st, &start, NULL))
        return fail(ERROR_INVALID_PARAMETER);
    /* The boot time is read once: /proc/stat's btime can drift by a second, and a create time
     * must stay the same for as long as the process lives. */
    if (boot < 0)
    {
        char line[256];
        FILE *f = fopen("/proc/stat", "r");
        while (f && fgets(line, sizeof line, f))
            if (sscanf(line, "btime %lld", &boot) == 1)
                break;
        if (f)
            fclose(f);
    }
    *creation = (boot + EPOCH_1601) * 10000000LL + ticks_to_ft(start);
    *exit = 0;
    *kernel = ticks_to_ft(st);
    *user = ticks_to_ft(ut);
    return 1;
}

/* Windows counts idle time in kernel time. */
int GetSystemTimes(long long *idle, long long *kernel, long long *user)
{
    unsigned long long us, ni, sy, id, io, irq, sirq;
    FILE *f = fopen("/proc/stat", "r");
    int n = f ? fscanf(f, "cpu %llu %llu %llu %llu %llu %llu %llu", &us, &ni, &sy, &id, &io, &irq, &sirq) : 0;
    if (f)
        fclose(f);
    if (n != 7)
        return fail(ERROR_INVALID_PARAMETER);
    *idle = ticks_to_ft(id + io);
    *kernel = ticks_to_ft(sy + irq + sirq + id + io);
    *user = ticks_to_ft(us + ni);
    return 1;
}

/* Private memory: the resident pages not shared with other processes. */
int K32GetProcessMemoryInfo(void *h, PROCESS_MEMORY_COUNTERS_EX *c, uint32_t size)
{
    char path[64];
    unsigned long long pages, resident, shared;
    if (!IS_PROC(h))
        return fail(ERROR_INVALID_PARAMETER);
    snprintf(path, sizeof path, "/proc/%d/statm", INDEX(h));
    FILE *f = fopen(path, "r");
    int n = f ? fscanf(f, "%llu %llu %llu", &pages, &resident, &shared) : 0;
    if (f)
        fclose(f);
    if (n != 3)
        return fail(ERROR_INVALID_PARAMETER);
    long page = sysconf(_SC_PAGESIZE);
    memset(c, 0, size);
    c->cb = size;
    c->WorkingSetSize = resident * page;
    c->PagefileUsage = c->PrivateUsage = (resident - shared) * page;
    return 1;
}

int GlobalMemoryStatusEx(MEMORYSTATUSEX *m)
{
    char line[256];
    unsigned long long v, total = 0, avail = 0;
    FILE *f = fopen("/proc/meminfo", "r");
    if (!f)
        return fail(ERROR_INVALID_PARAMETER);
    while (fgets(line, sizeof line, f))
    {
        if (sscanf(line, "MemTotal: %llu", &v) == 1)
            total = v * 1024;
        else if (sscanf(line, "MemAvailable: %llu", &v) == 1)
            avail = v * 1024;
    }
    fclose(f);
    if (total == 0)
        return fail(ERROR_INVALID_PARAMETER);
    m->dwMemoryLoad = (uint32_t)((total - avail) * 100 / total);
    m->ullTotalPhys = total;
    m->ullAvailPhys = avail;
    return 1;
}

int QueryFullProcessImageNameW(void *h, uint32_t flags, WCHAR *name, uint32_t *size)
{
    char path[4096];
    if (!IS_PROC(h))
        return fail(ERROR_INVALID_PARAMETER);
    if (!exe_path(INDEX(h), path, sizeof path))
        return 0;
    WCHAR wide[4096];
    int n = to_utf16(path, wide, 4096);
    if ((uint32_t)n >= *size)
        return fail(ERROR_INSUFFICIENT_BUFFER);
    memcpy(name, wide, (n + 1) * sizeof(WCHAR));
    *size = n;
    return 1;
}

int TerminateProcess(void *h, uint32_t code)
{
    return (IS_PROC(h) && kill(INDEX(h), SIGKILL) == 0) || fail(IS_PROC(h) ? win_error() : ERROR_INVALID_PARAMETER);
}

/* Priority classes are nice values. */
static const struct
{
    uint32_t cls;
    int nice;
} classes[] = { { 0x40, 19 }, { 0x4000, 10 }, { 0x20, 0 }, { 0x8000, -5 }, { 0x80, -10 }, { 0x100, -20 } };

uint32_t GetPriorityClass(void *h)
{
    if (!alive(h))
        return 0;
    errno = 0;
    int nice = getpriority(PRIO_PROCESS, INDEX(h)), best = 0;
    if (errno)
        return fail(win_error());
    for (int i = 1; i < 6; i++)
        if (abs(classes[i].nice - nice) < abs(classes[best].nice - nice))
            best = i;
    return classes[best].cls;
}

/* A Windows priority class holds for the whole process; a nice value for one thread: every
 * thread gets it. */
int SetPriorityClass(void *h, uint32_t cls)
{
    int i = 0;
    while (i < 6 && classes[i].cls != cls)
        i++;
    if (i == 6)
        return fail(ERROR_INVALID_PARAMETER);
    if (!alive(h))
        return 0;
    char path[64];
    snprintf(path, sizeof path, "/proc/%d/task", INDEX(h));
    DIR *d = opendir(path);
    struct dirent *e;
    int ok = setpriority(PRIO_PROCESS, INDEX(h), classes[i].nice) == 0 || fail(win_error());
    while (ok && d && (e = readdir(d)))
        if (atoi(e->d_name) > 0)
            setpriority(PRIO_PROCESS, atoi(e->d_name), classes[i].nice);
    if (d)
        closedir(d);
    return ok;
}

/* EcoQoS has no counterpart here: accepted for a live process. */
int SetProcessInformation(void *h, int infoClass, void *info, uint32_t size)
{
    return alive(h);
}

void *CreateJobObjectW(void *attributes, const WCHAR *name)
{
    int i = 1;
    while (i < njobs && jobs[i].used)
        i++;
    if (i >= njobs)
    {
        int n = njobs ? njobs * 2 : 1024;
        struct job *more = realloc(jobs, n * sizeof *jobs);
        if (!more)
            return (void *)(intptr_t)fail(ERROR_NOT_ENOUGH_MEMORY);
        memset(more + njobs, 0, (n - njobs) * sizeof *jobs);
        jobs = more;
        njobs = n;
    }
    jobs[i].used = 1;
    jobs[i].flags = jobs[i].rate = 0;
    return (void *)(((intptr_t)i << 2) | 2);
}

static int job_slot(void *h)
{
    int i = INDEX(h);
    return IS_JOB(h) && i > 0 && i < njobs && jobs[i].used ? i : 0;
}

int SetInformationJobObject(void *job, int infoClass, uint32_t *info, uint32_t size)
{
    int i = job_slot(job);
    if (!i || infoClass != 15 || size < 8)
        return fail(ERROR_INVALID_PARAMETER);
    jobs[i].flags = info[0];
    jobs[i].rate = info[1];
    return 1;
}

int AssignProcessToJobObject(void *job, void *process)
{
    return job_slot(job) ? alive(process) : fail(ERROR_INVALID_PARAMETER);
}

/* NTSTATUS: 0 on success, else access denied or an invalid handle. */
static int32_t send_signal(void *h, int sig)
{
    if (IS_PROC(h) && kill(INDEX(h), sig) == 0)
        return 0;
    return errno == EPERM ? (int32_t)0xC0000022 : (int32_t)0xC0000008;
}

int32_t NtSuspendProcess(void *h)
{
    return send_signal(h, SIGSTOP);
}

int32_t NtResumeProcess(void *h)
{
    return send_signal(h, SIGCONT);
}

/* Windows: the top-level windows of the X display. */

static Display *dpy;
static int (*prev_handler)(Display *, XErrorEvent *);

/* A window can go away between two calls: errors on this connection are ignored, others go to
 * the handler that was there before (Mono's own). */
static int on_error(Display *d, XErrorEvent *e)
{
    return d == dpy || !prev_handler ? 0 : prev_handler(d, e);
}

static Display *display(void)
{
    if (!dpy && (dpy = XOpenDisplay(NULL)))
        prev_handler = XSetErrorHandler(on_error);
    return dpy;
}

/* The top-level window that holds the input focus. */
void *GetForegroundWindow(void)
{
    Window focus, root, parent, *kids;
    unsigned n;
    int revert;
    if (!display())
        return NULL;
    XGetInputFocus(dpy, &focus, &revert);
    if (focus == None || focus == PointerRoot)
        return NULL;
    while (XQueryTree(dpy, focus, &root, &parent, &kids, &n))
    {
        if (kids)
            XFree(kids);
        if (parent == root || parent == None)
            return (void *)focus;
        focus = parent;
    }
    return NULL;
}

/* There are no window events to hook here: a handle that never calls back. */
void *SetWinEventHook(uint32_t eventMin, uint32_t eventMax, void *module, void *callback, uint32_t pid,
                      uint32_t thread, uint32_t flags)
{
    return (void *)1;
}

int UnhookWinEvent(void *hook)
{
    return 1;
}

void *SendMessageW(void *hwnd, int msg, void *wParam, const WCHAR *lParam)
{
    return NULL;
}

int EnumWindows(int (*callback)(void *, void *), void *lParam)
{
    Window root, parent, *kids = NULL;
    unsigned n = 0;
    if (!display() || !XQueryTree(dpy, DefaultRootWindow(dpy), &root, &parent, &kids, &n))
        return 0;
    for (unsigned i = 0; i < n && callback((void *)kids[i], lParam); i++)
        ;
    if (kids)
        XFree(kids);
    return 1;
}

int IsWindowVisible(void *hwnd)
{
    XWindowAttributes a;
    return display() && XGetWindowAttributes(dpy, (Window)hwnd, &a) && a.map_state == IsViewable;
}

/* The owner is the pid in _NET_WM_PID; there is no thread, so the pid stands in for it. */
uint32_t GetWindowThreadProcessId(void *hwnd, uint32_t *pid)
{
    Atom type;
    int format;
    unsigned long count, after;
    unsigned char *data = NULL;
    *pid = 0;
    if (display() && XGetWindowProperty(dpy, (Window)hwnd, XInternAtom(dpy, "_NET_WM_PID", False), 0, 1, False,
                                        XA_CARDINAL, &type, &format, &count, &after, &data) == Success && data)
    {
        if (count == 1)
            *pid = (uint32_t)*(unsigned long *)data;
        XFree(data);
    }
    return *pid;
}
