/* Stand-in for Windows' kernel32.dll on Linux (Mono): only the calls Native.cs declares, read
 * from /proc. Jobs, their limits and members, and working-set limits are kept in memory and
 * each such request is printed to stderr. Errors are Win32 codes left in errno, which Mono
 * hands to Marshal.GetLastWin32Error. Built as libkernel32.so by build.sh. */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/utsname.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef void *HANDLE;

#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_BAD_LENGTH 24
#define ERROR_NOT_SUPPORTED 50
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122

#define PROCESS_TERMINATE 0x0001
#define PROCESS_SET_QUOTA 0x0100
#define PROCESS_QUERY_INFORMATION 0x0400
#define PROCESS_QUERY_LIMITED_INFORMATION 0x1000

typedef struct
{
    DWORD dwLength, dwMemoryLoad;
    uint64_t ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile;
    uint64_t ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

typedef struct
{
    DWORD cb, PageFaultCount;
    size_t PeakWorkingSetSize, WorkingSetSize;
    size_t QuotaPeakPagedPoolUsage, QuotaPagedPoolUsage;
    size_t QuotaPeakNonPagedPoolUsage, QuotaNonPagedPoolUsage;
    size_t PagefileUsage, PeakPagefileUsage;
} PROCESS_MEMORY_COUNTERS;

typedef struct
{
    int64_t PerProcessUserTimeLimit, PerJobUserTimeLimit;
    DWORD LimitFlags;
    size_t MinimumWorkingSetSize, MaximumWorkingSetSize;
    DWORD ActiveProcessLimit;
    uintptr_t Affinity;
    DWORD PriorityClass, SchedulingClass;
} JOBOBJECT_BASIC_LIMIT_INFORMATION;

typedef struct
{
    JOBOBJECT_BASIC_LIMIT_INFORMATION BasicLimitInformation;
    uint64_t IoInfo[6];
    size_t ProcessMemoryLimit, JobMemoryLimit, PeakProcessMemoryUsed, PeakJobMemoryUsed;
} JOBOBJECT_EXTENDED_LIMIT_INFORMATION;

#ifdef __LP64__
_Static_assert(sizeof(MEMORYSTATUSEX) == 64, "MEMORYSTATUSEX");
_Static_assert(sizeof(PROCESS_MEMORY_COUNTERS) == 72, "PROCESS_MEMORY_COUNTERS");
_Static_assert(sizeof(JOBOBJECT_EXTENDED_LIMIT_INFORMATION) == 144, "JOBOBJECT_EXTENDED_LIMIT_INFORMATION");
#endif

enum { KIND_PROCESS = 1, KIND_JOB };

/* Every live handle is on one list, so a stale or foreign handle is never dereferenced. */
typedef struct object
{
    int kind;
    struct object *next;
    pid_t pid;          /* process */
    DWORD access;       /* process */
    JOBOBJECT_EXTENDED_LIMIT_INFORMATION limits;   /* job */
    int count;          /* job members */
    pid_t *members;
} object;

/* The last working-set limits set for each process. */
typedef struct wsrec
{
    pid_t pid;
    size_t min, max;
    DWORD flags;
    struct wsrec *next;
} wsrec;

#define CURRENT_PROCESS ((HANDLE)(intptr_t)-1)

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static object *objects;
static wsrec *wsrecs;

static BOOL fail(int err)
{
    errno = err;
    return 0;
}

static int alive(pid_t pid)
{
    char path[64];
    struct stat st;
    snprintf(path, sizeof path, "/proc/%d", (int)pid);
    return pid > 0 && stat(path, &st) == 0;
}

static object *find(HANDLE h, int kind)
{
    for (object *o = objects; o; o = o->next)
        if (o == h && o->kind == kind) return o;
    return NULL;
}

/* The pid behind a process handle holding the wanted access (any of mask); an error code or 0. */
static int process_pid(HANDLE h, DWORD mask, pid_t *pid)
{
    if (h == CURRENT_PROCESS) { *pid = getpid(); return 0; }
    object *o = find(h, KIND_PROCESS);
    if (!o) return ERROR_INVALID_HANDLE;
    if ((o->access & mask) == 0) return ERROR_ACCESS_DENIED;
    *pid = o->pid;
    return 0;
}

static int read_text(const char *path, char *buf, size_t size)
{
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    size_t n = fread(buf, 1, size - 1, f);
    fclose(f);
    buf[n] = 0;
    return n > 0;
}

/* "Key:   123 kB" at the start of a line, in bytes; 0 when absent. */
static uint64_t kb_field(const char *text, const char *key)
{
    size_t len = strlen(key);
    for (const char *line = text; line; line = strchr(line, '\n') ? strchr(line, '\n') + 1 : NULL)
        if (strncmp(line, key, len) == 0 && line[len] == ':')
            return strtoull(line + len + 1, NULL, 10) * 1024;
    return 0;
}

BOOL GlobalMemoryStatusEx(MEMORYSTATUSEX *m)
{
    char text[8192], self[8192];
    if (!m || m->dwLength != sizeof *m) return fail(ERROR_INVALID_PARAMETER);
    if (!read_text("/proc/meminfo", text, sizeof text)) return fail(ERROR_NOT_SUPPORTED);
    uint64_t total = kb_field(text, "MemTotal"), avail = kb_field(text, "MemAvailable");
    uint64_t limit = kb_field(text, "CommitLimit"), committed = kb_field(text, "Committed_AS");
    if (total == 0) return fail(ERROR_NOT_SUPPORTED);
    if (avail > total) avail = total;
    m->dwMemoryLoad = (DWORD)((total - avail) * 100 / total);
    m->ullTotalPhys = total;
    m->ullAvailPhys = avail;
    m->ullTotalPageFile = limit;
    m->ullAvailPageFile = committed < limit ? limit - committed : 0;
    /* User address space of a 64-bit process (128 TB), less what this process maps. */
    uint64_t mapped = read_text("/proc/self/status", self, sizeof self) ? kb_field(self, "VmSize") : 0;
    m->ullTotalVirtual = (uint64_t)1 << 47;
    m->ullAvailVirtual = m->ullTotalVirtual - mapped;
    m->ullAvailExtendedVirtual = 0;
    return 1;
}

HANDLE GetCurrentProcess(void)
{
    return CURRENT_PROCESS;
}

HANDLE OpenProcess(DWORD access, BOOL inherit, DWORD pid)
{
    (void)inherit;
    if (!alive((pid_t)pid)) { errno = ERROR_INVALID_PARAMETER; return NULL; }
    object *o = calloc(1, sizeof *o);
    if (!o) { errno = ERROR_NOT_ENOUGH_MEMORY; return NULL; }
    o->kind = KIND_PROCESS;
    o->pid = (pid_t)pid;
    o->access = access;
    pthread_mutex_lock(&lock);
    o->next = objects;
    objects = o;
    pthread_mutex_unlock(&lock);
    return o;
}

BOOL CloseHandle(HANDLE h)
{
    if (h == CURRENT_PROCESS) return 1;
    pthread_mutex_lock(&lock);
    object **link = &objects;
    while (*link && *link != h) link = &(*link)->next;
    object *o = *link;
    if (o) *link = o->next;
    pthread_mutex_unlock(&lock);
    if (!o) return fail(ERROR_INVALID_HANDLE);
    free(o->members);
    free(o);
    return 1;
}

BOOL K32GetProcessMemoryInfo(HANDLE h, PROCESS_MEMORY_COUNTERS *c, DWORD cb)
{
    char path[64], stat_text[1024], status[8192];
    pid_t pid;
    pthread_mutex_lock(&lock);
    int err = process_pid(h, PROCESS_QUERY_INFORMATION | PROCESS_QUERY_LIMITED_INFORMATION, &pid);
    pthread_mutex_unlock(&lock);
    if (err) return fail(err);
    if (!c || cb < sizeof *c) return fail(ERROR_INSUFFICIENT_BUFFER);

    snprintf(path, sizeof path, "/proc/%d/stat", (int)pid);
    if (!read_text(path, stat_text, sizeof stat_text)) return fail(ERROR_INVALID_PARAMETER);
    snprintf(path, sizeof path, "/proc/%d/status", (int)pid);
    if (!read_text(path, status, sizeof status)) return fail(ERROR_INVALID_PARAMETER);
    /* Fields after the command name: state ppid pgrp session tty tpgid flags minflt cminflt majflt */
    unsigned long minflt = 0, majflt = 0;
    const char *rest = strrchr(stat_text, ')');
    if (!rest || sscanf(rest + 1, " %*c %*d %*d %*d %*d %*d %*u %lu %*u %lu", &minflt, &majflt) != 2)
        return fail(ERROR_INVALID_PARAMETER);

    memset(c, 0, sizeof *c);
    c->cb = sizeof *c;
    c->PageFaultCount = (DWORD)(minflt + majflt);
    c->WorkingSetSize = kb_field(status, "VmRSS");
    c->PeakWorkingSetSize = kb_field(status, "VmHWM");
    /* Private bytes: anonymous memory, resident or swapped out. /proc keeps no peak of it. */
    c->PagefileUsage = kb_field(status, "RssAnon") + kb_field(status, "VmSwap");
    c->PeakPagefileUsage = c->PagefileUsage;
    return 1;
}

HANDLE CreateJobObjectW(void *attributes, const uint16_t *name)
{
    (void)attributes;
    (void)name;
    object *o = calloc(1, sizeof *o);
    if (!o) { errno = ERROR_NOT_ENOUGH_MEMORY; return NULL; }
    o->kind = KIND_JOB;
    pthread_mutex_lock(&lock);
    o->next = objects;
    objects = o;
    pthread_mutex_unlock(&lock);
    fprintf(stderr, "kernel32: CreateJobObject -> job %p\n", (void *)o);
    return o;
}

BOOL SetInformationJobObject(HANDLE h, int infoClass, const void *info, DWORD length)
{
    const JOBOBJECT_EXTENDED_LIMIT_INFORMATION *limits = info;
    if (infoClass != 9 /* JobObjectExtendedLimitInformation */) return fail(ERROR_NOT_SUPPORTED);
    if (!info || length != sizeof *limits) return fail(ERROR_BAD_LENGTH);
    pthread_mutex_lock(&lock);
    object *job = find(h, KIND_JOB);
    if (job) job->limits = *limits;
    int members = job ? job->count : 0;
    pthread_mutex_unlock(&lock);
    if (!job) return fail(ERROR_INVALID_HANDLE);
    fprintf(stderr, "kernel32: SetInformationJobObject job %p flags=0x%x process memory=%zu bytes (%d member(s))\n",
        h, limits->BasicLimitInformation.LimitFlags, limits->ProcessMemoryLimit, members);
    return 1;
}

BOOL AssignProcessToJobObject(HANDLE h, HANDLE process)
{
    pid_t pid;
    pthread_mutex_lock(&lock);
    object *job = find(h, KIND_JOB);
    int err = job ? process_pid(process, PROCESS_SET_QUOTA, &pid) : ERROR_INVALID_HANDLE;
    /* Windows also wants terminate access to put a process in a job. */
    if (!err && process != CURRENT_PROCESS && !(find(process, KIND_PROCESS)->access & PROCESS_TERMINATE))
        err = ERROR_ACCESS_DENIED;
    int i = 0;
    while (!err && i < job->count && job->members[i] != pid) i++;
    if (!err && i == job->count)
    {
        pid_t *grown = realloc(job->members, (job->count + 1) * sizeof *grown);
        if (grown) { job->members = grown; grown[job->count++] = pid; }
        else err = ERROR_NOT_ENOUGH_MEMORY;
    }
    pthread_mutex_unlock(&lock);
    if (err) return fail(err);
    fprintf(stderr, "kernel32: AssignProcessToJobObject pid %d -> job %p (process memory limit %zu bytes, flags 0x%x)\n",
        (int)pid, h, job->limits.ProcessMemoryLimit, job->limits.BasicLimitInformation.LimitFlags);
    return 1;
}

BOOL IsProcessInJob(HANDLE process, HANDLE h, BOOL *result)
{
    pid_t pid;
    pthread_mutex_lock(&lock);
    int err = process_pid(process, PROCESS_QUERY_INFORMATION | PROCESS_QUERY_LIMITED_INFORMATION, &pid);
    if (!err && h && !find(h, KIND_JOB)) err = ERROR_INVALID_HANDLE;
    int in = 0;
    /* No job handle asks about any job. */
    for (object *o = objects; !err && o && !in; o = o->next)
        if (o->kind == KIND_JOB && (!h || o == h))
            for (int i = 0; i < o->count && !in; i++) in = o->members[i] == pid;
    pthread_mutex_unlock(&lock);
    if (err) return fail(err);
    if (!result) return fail(ERROR_INVALID_PARAMETER);
    *result = in;
    fprintf(stderr, "kernel32: IsProcessInJob pid %d job %p -> %s\n", (int)pid, h, in ? "yes" : "no");
    return 1;
}

BOOL SetProcessWorkingSetSizeEx(HANDLE process, size_t min, size_t max, DWORD flags)
{
    pid_t pid;
    /* MIN_ENABLE with MIN_DISABLE, or MAX_ENABLE with MAX_DISABLE, contradict each other. */
    if ((flags & 3) == 3 || (flags & 12) == 12 || (flags & ~15u) || max < min) return fail(ERROR_INVALID_PARAMETER);
    pthread_mutex_lock(&lock);
    int err = process_pid(process, PROCESS_SET_QUOTA, &pid);
    wsrec *r = NULL;
    for (wsrec **link = &wsrecs; !err && *link;)
    {
        wsrec *cur = *link;
        if (cur->pid == pid) { r = cur; link = &cur->next; }
        else if (!alive(cur->pid)) { *link = cur->next; free(cur); }
        else link = &cur->next;
    }
    if (!err && !r && (r = calloc(1, sizeof *r)) != NULL) { r->pid = pid; r->next = wsrecs; wsrecs = r; }
    if (!err && !r) err = ERROR_NOT_ENOUGH_MEMORY;
    if (!err) { r->min = min; r->max = max; r->flags = flags; }
    pthread_mutex_unlock(&lock);
    if (err) return fail(err);
    fprintf(stderr, "kernel32: SetProcessWorkingSetSizeEx pid %d min=%zu max=%zu bytes flags=0x%x (max %s)\n",
        (int)pid, min, max, flags, (flags & 4) ? "hard" : (flags & 8) ? "soft" : "unchanged");
    return 1;
}

BOOL IsWow64Process2(HANDLE process, uint16_t *processMachine, uint16_t *nativeMachine)
{
    pid_t pid;
    struct utsname u;
    pthread_mutex_lock(&lock);
    int err = process_pid(process, PROCESS_QUERY_INFORMATION | PROCESS_QUERY_LIMITED_INFORMATION, &pid);
    pthread_mutex_unlock(&lock);
    if (err) return fail(err);
    if (!processMachine || uname(&u) != 0) return fail(ERROR_INVALID_PARAMETER);
    uint16_t machine;
    if (strcmp(u.machine, "x86_64") == 0) machine = 0x8664;         /* IMAGE_FILE_MACHINE_AMD64 */
    else if (strcmp(u.machine, "aarch64") == 0) machine = 0xAA64;   /* IMAGE_FILE_MACHINE_ARM64 */
    else return fail(ERROR_NOT_SUPPORTED);
    *processMachine = 0;   /* IMAGE_FILE_MACHINE_UNKNOWN: not running under WOW64 */
    if (nativeMachine) *nativeMachine = machine;
    return 1;
}
