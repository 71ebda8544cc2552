/*
 * Stand-in for Windows' kernel32.dll on Linux, for running the activation host under Mono.
 * Built as a shared library and loaded with LD_PRELOAD; Mono resolves the host's
 * [DllImport("kernel32.dll")] calls to these symbols. It exports exactly the functions that the
 * project's DllImports call.
 *
 * Process handles name a pid. A process that is gone or a zombie cannot be opened (error 87,
 * passed through errno, which Mono reads for SetLastError). Creation times are FILETIMEs computed
 * from /proc the same way in every process. Job objects are named entries in this library's own
 * table, so a job is visible only inside the process that created it.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <time.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;
typedef void *HANDLE;

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_ALREADY_EXISTS 183
#define ERROR_BAD_EXE_FORMAT 193
#define WAIT_OBJECT_0 0x00000000u
#define WAIT_TIMEOUT 0x00000102u
#define WAIT_FAILED 0xFFFFFFFFu
#define INFINITE 0xFFFFFFFFu
#define CREATE_SUSPENDED 0x00000004u
#define CREATE_UNICODE_ENVIRONMENT 0x00000400u
#define JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE 0x00002000u

enum { TAG_PROCESS = 1, TAG_THREAD = 2, TAG_JOB = 3 };

typedef struct {
    int64_t PerProcessUserTimeLimit;
    int64_t PerJobUserTimeLimit;
    DWORD LimitFlags;
    size_t MinimumWorkingSetSize;
    size_t MaximumWorkingSetSize;
    DWORD ActiveProcessLimit;
    uintptr_t Affinity;
    DWORD PriorityClass;
    DWORD SchedulingClass;
    uint64_t IoCounters[6];
    size_t ProcessMemoryLimit;
    size_t JobMemoryLimit;
    size_t PeakProcessMemoryUsed;
    size_t PeakJobMemoryUsed;
} JOBOBJECT_EXTENDED_LIMIT_INFORMATION;

typedef struct {
    int64_t TotalUserTime;
    int64_t TotalKernelTime;
    int64_t ThisPeriodTotalUserTime;
    int64_t ThisPeriodTotalKernelTime;
    DWORD TotalPageFaultCount;
    DWORD TotalProcesses;
    DWORD ActiveProcesses;
    DWORD TotalTerminatedProcesses;
} JOBOBJECT_BASIC_ACCOUNTING_INFORMATION;

typedef struct {
    HANDLE hProcess;
    HANDLE hThread;
    DWORD dwProcessId;
    DWORD dwThreadId;
} PROCESS_INFORMATION;

#define MAX_JOBS 32
#define MAX_JOB_PROCESSES 64

static struct {
    char name[512];
    int handles;
    DWORD limit_flags;
    pid_t pids[MAX_JOB_PROCESSES];
    DWORD total;
} jobs[MAX_JOBS];

static HANDLE make_handle(int tag, uint32_t value) {
    return (HANDLE)(((uintptr_t)tag << 32) | value);
}

static int handle_value(HANDLE h, int tag) {
    uintptr_t v = (uintptr_t)h;
    if ((int)(v >> 32) != tag) return -1;
    return (int)(v & 0xFFFFFFFFu);
}

static BOOL fail(int error) {
    errno = error;
    return 0;
}

/* UTF-16 to a newly allocated UTF-8 string; surrogate pairs are joined. */
static char *utf8_from_utf16(const WCHAR *s, size_t n) {
    char *out = malloc(n * 3 + 1), *p = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = (char)(0xC0 | c >> 6); *p++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *p++ = (char)(0xE0 | c >> 12); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
        else { *p++ = (char)(0xF0 | c >> 18); *p++ = (char)(0x80 | (c >> 12 & 0x3F)); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
    }
    *p = 0;
    return out;
}

static size_t wlen(const WCHAR *s) {
    size_t n = 0;
    while (s[n]) n++;
    return n;
}

static char *utf8z(const WCHAR *s) {
    return s ? utf8_from_utf16(s, wlen(s)) : NULL;
}

/* The fields of /proc/<pid>/stat after the command name, starting with field 3 (state). */
static int read_stat(int pid, char *buf, size_t size, char **fields) {
    char path[64];
    snprintf(path, sizeof path, "/proc/%d/stat", pid);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    size_t n = fread(buf, 1, size - 1, f);
    fclose(f);
    buf[n] = 0;
    char *close = strrchr(buf, ')');
    if (!close || close[1] != ' ') return 0;
    *fields = close + 2;
    return 1;
}

/* A pid that is gone or a zombie is not alive; a zombie child of this process is reaped. */
static int process_alive(int pid) {
    char buf[1024], *fields;
    if (pid <= 0 || !read_stat(pid, buf, sizeof buf, &fields)) return 0;
    if (fields[0] == 'Z' || fields[0] == 'X') {
        waitpid(pid, NULL, WNOHANG);
        return 0;
    }
    return 1;
}

/* Creation time in 100 ns units since 1601: boot time plus the start tick of the process. */
long long k32_creation_filetime(int pid) {
    char buf[1024], *fields, line[256];
    if (!read_stat(pid, buf, sizeof buf, &fields)) return 0;
    char *rest, *field = strtok_r(fields, " ", &rest);
    for (int index = 3; field && index < 22; index++) field = strtok_r(NULL, " ", &rest);
    if (!field) return 0;
    long long start_ticks = atoll(field), btime = 0;
    FILE *f = fopen("/proc/stat", "r");
    if (!f) return 0;
    while (fgets(line, sizeof line, f))
        if (sscanf(line, "btime %lld", &btime) == 1) break;
    fclose(f);
    long long ticks = sysconf(_SC_CLK_TCK);
    return btime * 10000000LL + start_ticks * 10000000LL / ticks + 116444736000000000LL;
}

int k32_image_path(int pid, char *buf, size_t size) {
    char path[64];
    snprintf(path, sizeof path, "/proc/%d/exe", pid);
    ssize_t n = readlink(path, buf, size - 1);
    if (n < 0) return 0;
    buf[n] = 0;
    return 1;
}

HANDLE OpenProcess(DWORD access, BOOL inherit, DWORD pid) {
    if (!process_alive((int)pid)) {
        errno = ERROR_INVALID_PARAMETER;
        return NULL;
    }
    return make_handle(TAG_PROCESS, pid);
}

BOOL GetProcessTimes(HANDLE h, int64_t *creation, int64_t *exit_time, int64_t *kernel, int64_t *user) {
    int pid = handle_value(h, TAG_PROCESS);
    if (pid < 0) return fail(ERROR_INVALID_HANDLE);
    long long created = k32_creation_filetime(pid);
    if (!created) return fail(ERROR_INVALID_HANDLE);
    *creation = created;
    *exit_time = *kernel = *user = 0;
    return 1;
}

BOOL QueryFullProcessImageNameW(HANDLE h, DWORD flags, WCHAR *name, DWORD *size) {
    char path[4096];
    int pid = handle_value(h, TAG_PROCESS);
    if (pid < 0) return fail(ERROR_INVALID_HANDLE);
    if (!k32_image_path(pid, path, sizeof path)) return fail(ERROR_INVALID_PARAMETER);
    DWORD n = 0;
    for (const unsigned char *p = (const unsigned char *)path; *p;) {
        uint32_t c;
        if (*p < 0x80) c = *p++;
        else if (*p < 0xE0) { c = (*p & 0x1F) << 6 | (p[1] & 0x3F); p += 2; }
        else if (*p < 0xF0) { c = (*p & 0x0F) << 12 | (p[1] & 0x3F) << 6 | (p[2] & 0x3F); p += 3; }
        else { c = (*p & 0x07) << 18 | (p[1] & 0x3F) << 12 | (p[2] & 0x3F) << 6 | (p[3] & 0x3F); p += 4; }
        if (n + (c >= 0x10000 ? 2 : 1) >= *size) return fail(ERROR_INSUFFICIENT_BUFFER);
        if (c >= 0x10000) {
            name[n++] = (WCHAR)(0xD800 + ((c - 0x10000) >> 10));
            name[n++] = (WCHAR)(0xDC00 + ((c - 0x10000) & 0x3FF));
        } else {
            name[n++] = (WCHAR)c;
        }
    }
    name[n] = 0;
    *size = n;
    return 1;
}

DWORD WaitForSingleObject(HANDLE h, DWORD milliseconds) {
    int pid = handle_value(h, TAG_PROCESS);
    if (pid < 0) {
        errno = ERROR_INVALID_HANDLE;
        return WAIT_FAILED;
    }
    struct timespec start, now;
    clock_gettime(CLOCK_MONOTONIC, &start);
    while (process_alive(pid)) {
        clock_gettime(CLOCK_MONOTONIC, &now);
        long long elapsed = (now.tv_sec - start.tv_sec) * 1000LL + (now.tv_nsec - start.tv_nsec) / 1000000;
        if (milliseconds != INFINITE && elapsed >= milliseconds) return WAIT_TIMEOUT;
        usleep(20000);
    }
    return WAIT_OBJECT_0;
}

static void kill_job_processes(int slot) {
    for (DWORD i = 0; i < jobs[slot].total; i++) {
        kill(-jobs[slot].pids[i], SIGKILL);
        kill(jobs[slot].pids[i], SIGKILL);
    }
}

BOOL CloseHandle(HANDLE h) {
    int slot = handle_value(h, TAG_JOB);
    if (slot >= 0 && slot < MAX_JOBS && jobs[slot].handles > 0) {
        if (--jobs[slot].handles == 0) {
            if (jobs[slot].limit_flags & JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE) kill_job_processes(slot);
            memset(&jobs[slot], 0, sizeof jobs[slot]);
        }
        return 1;
    }
    if (handle_value(h, TAG_PROCESS) > 0 || handle_value(h, TAG_THREAD) > 0) return 1;
    return fail(ERROR_INVALID_HANDLE);
}

static int find_job(const char *name) {
    for (int i = 0; i < MAX_JOBS; i++)
        if (jobs[i].handles > 0 && strcmp(jobs[i].name, name) == 0) return i;
    return -1;
}

HANDLE CreateJobObjectW(void *attributes, const WCHAR *name16) {
    char *name = utf8z(name16);
    int slot = find_job(name ? name : "");
    if (slot >= 0) {
        jobs[slot].handles++;
        free(name);
        errno = ERROR_ALREADY_EXISTS;
        return make_handle(TAG_JOB, slot);
    }
    for (slot = 0; slot < MAX_JOBS && jobs[slot].handles > 0; slot++) {}
    if (slot == MAX_JOBS) {
        free(name);
        errno = ERROR_ACCESS_DENIED;
        return NULL;
    }
    snprintf(jobs[slot].name, sizeof jobs[slot].name, "%s", name ? name : "");
    jobs[slot].handles = 1;
    free(name);
    errno = 0;
    return make_handle(TAG_JOB, slot);
}

HANDLE OpenJobObjectW(DWORD access, BOOL inherit, const WCHAR *name16) {
    char *name = utf8z(name16);
    int slot = name ? find_job(name) : -1;
    free(name);
    if (slot < 0) {
        errno = ERROR_FILE_NOT_FOUND;
        return NULL;
    }
    jobs[slot].handles++;
    return make_handle(TAG_JOB, slot);
}

static int job_slot(HANDLE h) {
    int slot = handle_value(h, TAG_JOB);
    return slot >= 0 && slot < MAX_JOBS && jobs[slot].handles > 0 ? slot : -1;
}

BOOL SetInformationJobObject(HANDLE job, int info_class, void *info, DWORD length) {
    int slot = job_slot(job);
    if (slot < 0) return fail(ERROR_INVALID_HANDLE);
    if (info_class != 9 || length < sizeof(JOBOBJECT_EXTENDED_LIMIT_INFORMATION)) return fail(ERROR_INVALID_PARAMETER);
    jobs[slot].limit_flags = ((JOBOBJECT_EXTENDED_LIMIT_INFORMATION *)info)->LimitFlags;
    return 1;
}

BOOL QueryInformationJobObject(HANDLE job, int info_class, void *info, DWORD length, DWORD *returned) {
    int slot = job_slot(job);
    if (slot < 0) return fail(ERROR_INVALID_HANDLE);
    if (info_class != 1 || length < sizeof(JOBOBJECT_BASIC_ACCOUNTING_INFORMATION)) return fail(ERROR_INVALID_PARAMETER);
    JOBOBJECT_BASIC_ACCOUNTING_INFORMATION *accounting = info;
    memset(accounting, 0, sizeof *accounting);
    accounting->TotalProcesses = jobs[slot].total;
    for (DWORD i = 0; i < jobs[slot].total; i++)
        if (process_alive(jobs[slot].pids[i])) accounting->ActiveProcesses++;
    accounting->TotalTerminatedProcesses = accounting->TotalProcesses - accounting->ActiveProcesses;
    if (returned) *returned = sizeof *accounting;
    return 1;
}

BOOL AssignProcessToJobObject(HANDLE job, HANDLE process) {
    int slot = job_slot(job), pid = handle_value(process, TAG_PROCESS);
    if (slot < 0 || pid <= 0) return fail(ERROR_INVALID_HANDLE);
    if (jobs[slot].total == MAX_JOB_PROCESSES) return fail(ERROR_ACCESS_DENIED);
    jobs[slot].pids[jobs[slot].total++] = pid;
    return 1;
}

BOOL TerminateJobObject(HANDLE job, DWORD exit_code) {
    int slot = job_slot(job);
    if (slot < 0) return fail(ERROR_INVALID_HANDLE);
    kill_job_processes(slot);
    return 1;
}

BOOL TerminateProcess(HANDLE process, DWORD exit_code) {
    int pid = handle_value(process, TAG_PROCESS);
    if (pid <= 0) return fail(ERROR_INVALID_HANDLE);
    return kill(pid, SIGKILL) == 0 ? 1 : fail(ERROR_ACCESS_DENIED);
}

DWORD ResumeThread(HANDLE thread) {
    int pid = handle_value(thread, TAG_THREAD);
    if (pid <= 0 || kill(pid, SIGCONT) != 0) {
        errno = ERROR_INVALID_HANDLE;
        return 0xFFFFFFFFu;
    }
    return 1;
}

/* Splits a Windows command line on spaces, honouring double quotes. */
static char **split_command_line(char *line, const char *application) {
    size_t count = 0;
    char **argv = calloc(strlen(line ? line : "") / 2 + 3, sizeof(char *));
    for (char *p = line, *out = line; p && *p;) {
        while (*p == ' ' || *p == '\t') p++;
        if (!*p) break;
        argv[count++] = out;
        int quoted = 0;
        for (; *p && (quoted || (*p != ' ' && *p != '\t')); p++) {
            if (*p == '"') quoted = !quoted;
            else *out++ = *p;
        }
        if (*p) p++;
        *out++ = 0;
    }
    if (count == 0) argv[count++] = (char *)application;
    return argv;
}

/* A block of NUL-terminated UTF-16 "NAME=value" strings, ended by an empty one. */
static char **environment_from_block(const WCHAR *block) {
    size_t count = 0;
    for (const WCHAR *p = block; *p; p += wlen(p) + 1) count++;
    char **envp = calloc(count + 1, sizeof(char *));
    count = 0;
    for (const WCHAR *p = block; *p; p += wlen(p) + 1) envp[count++] = utf8z(p);
    return envp;
}

extern char **environ;

/* Whether a file begins as Linux runs a program: the ELF magic or a "#!" line. */
static int is_program_image(const char *path) {
    unsigned char magic[4] = {0};
    int fd = open(path, O_RDONLY);
    if (fd < 0) return 0;
    ssize_t n = read(fd, magic, sizeof magic);
    close(fd);
    return (n == 4 && memcmp(magic, "\x7f" "ELF", 4) == 0) || (n >= 2 && magic[0] == '#' && magic[1] == '!');
}

/*
 * Forks a child in its own process group that stops itself when CREATE_SUSPENDED is given and
 * otherwise changes to the working directory and runs the executable. A file that cannot be
 * executed, or that is not a program image, fails before any process exists, as on Windows.
 */
BOOL CreateProcessW(const WCHAR *application16, WCHAR *command16, void *process_attributes,
    void *thread_attributes, BOOL inherit_handles, DWORD flags, const void *environment,
    const WCHAR *directory16, void *startup, PROCESS_INFORMATION *info) {
    struct stat st;
    char *application = utf8z(application16), *command = utf8z(command16), *directory = utf8z(directory16);
    if (!application || stat(application, &st) != 0 || !S_ISREG(st.st_mode) || access(application, X_OK) != 0) {
        int error = application && errno == ENOENT ? ERROR_FILE_NOT_FOUND : ERROR_ACCESS_DENIED;
        free(application); free(command); free(directory);
        return fail(error);
    }
    if (!is_program_image(application)) {
        free(application); free(command); free(directory);
        return fail(ERROR_BAD_EXE_FORMAT);
    }
    char **argv = split_command_line(command, application);
    char **envp = environment && (flags & CREATE_UNICODE_ENVIRONMENT) ? environment_from_block(environment) : environ;
    pid_t pid = fork();
    if (pid == 0) {
        setpgid(0, 0);
        if (!inherit_handles) {
            int null_fd = open("/dev/null", O_RDWR);
            dup2(null_fd, 0); dup2(null_fd, 1); dup2(null_fd, 2);
            for (int fd = 3; fd < 4096; fd++) close(fd);
        }
        if (flags & CREATE_SUSPENDED) raise(SIGSTOP);
        if (directory && chdir(directory) != 0) _exit(127);
        execve(application, argv, envp);
        _exit(127);
    }
    int error = errno;
    free(argv); free(command); free(directory); free(application);
    if (envp != environ) {
        for (char **e = envp; *e; e++) free(*e);
        free(envp);
    }
    if (pid < 0) return fail(error == EAGAIN ? ERROR_ACCESS_DENIED : ERROR_INVALID_PARAMETER);
    setpgid(pid, pid);
    if (flags & CREATE_SUSPENDED) {
        int status;
        while (waitpid(pid, &status, WUNTRACED) < 0 && errno == EINTR) {}
    }
    info->hProcess = make_handle(TAG_PROCESS, pid);
    info->hThread = make_handle(TAG_THREAD, pid);
    info->dwProcessId = info->dwThreadId = (DWORD)pid;
    return 1;
}
