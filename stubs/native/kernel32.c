/*
 * Stand-in for the kernel32.dll functions that SystemProbes, MemoryTester and DiskSpeedTest import,
 * doing the same work on Linux: memory figures from /proc/meminfo (or the stand-in machine's own
 * meminfo, in the same form, when it has one), processor times from /proc/stat,
 * memory claimed with mmap and pinned with mlock, and the speed test's unbuffered file (O_DIRECT)
 * read and written at an offset. Mono loads it through the dllmap in the program's App.config.
 * Windows error codes are left in errno, where Mono's SetLastError reads them. Mono never closes a
 * handle it didn't open, so the speed test's deleted file keeps its space until the next one is
 * opened (which closes it here) or the program exits.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <unistd.h>

typedef int BOOL;

struct MemoryStatusEx {
    uint32_t length, memoryLoad;
    uint64_t totalPhys, availPhys, totalPageFile, availPageFile, totalVirtual, availVirtual, availExtendedVirtual;
};

struct Overlapped { uintptr_t internal, internalHigh; uint32_t offset, offsetHigh; void *event; };

static uint64_t meminfo(const char *key)
{
    char line[256], own[4096];
    unsigned long long kb = 0;
    snprintf(own, sizeof own, "%s/meminfo", getenv("STANDIN_MACHINE") ? getenv("STANDIN_MACHINE") : "/proc");
    FILE *f = fopen(access(own, R_OK) == 0 ? own : "/proc/meminfo", "r");
    if (!f) return 0;
    size_t n = strlen(key);
    while (fgets(line, sizeof line, f))
        if (strncmp(line, key, n) == 0 && line[n] == ':') { sscanf(line + n + 1, "%llu", &kb); break; }
    fclose(f);
    return kb * 1024;
}

BOOL GlobalMemoryStatusEx(struct MemoryStatusEx *status)
{
    if (status->length != sizeof *status) { errno = 87; return 0; } /* ERROR_INVALID_PARAMETER */
    status->totalPhys = meminfo("MemTotal");
    status->availPhys = meminfo("MemAvailable");
    if (status->totalPhys == 0) { errno = 1; return 0; }
    status->memoryLoad = (uint32_t)(100 - status->availPhys * 100 / status->totalPhys);
    status->totalPageFile = status->totalPhys + meminfo("SwapTotal");
    status->availPageFile = status->availPhys + meminfo("SwapFree");
    status->totalVirtual = 1ULL << 47;
    status->availVirtual = status->totalVirtual;
    status->availExtendedVirtual = 0;
    return 1;
}

/* FILETIME counts of 100 ns; /proc/stat counts clock ticks. Kernel time includes idle, as on Windows. */
BOOL GetSystemTimes(int64_t *idle, int64_t *kernel, int64_t *user)
{
    unsigned long long u, n, s, i, w, irq, soft;
    FILE *f = fopen("/proc/stat", "r");
    if (!f || fscanf(f, "cpu %llu %llu %llu %llu %llu %llu %llu", &u, &n, &s, &i, &w, &irq, &soft) != 7) {
        if (f) fclose(f);
        return 0;
    }
    fclose(f);
    int64_t scale = 10000000LL / sysconf(_SC_CLK_TCK);
    *idle = (int64_t)(i + w) * scale;
    *kernel = (int64_t)(s + irq + soft + i + w) * scale;
    *user = (int64_t)(u + n) * scale;
    return 1;
}

/* Sizes of the blocks handed out, so that VirtualFree(address, 0, MEM_RELEASE) can unmap them. */
static struct { void *address; size_t size; } blocks[4096];

void *VirtualAlloc(void *address, size_t size, uint32_t type, uint32_t protect)
{
    void *p = mmap(address, size, PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS, -1, 0);
    if (p == MAP_FAILED) { errno = 8; return NULL; } /* ERROR_NOT_ENOUGH_MEMORY */
    for (int k = 0; k < 4096; k++)
        if (!blocks[k].address) { blocks[k].address = p; blocks[k].size = size; break; }
    return p;
}

BOOL VirtualFree(void *address, size_t size, uint32_t type)
{
    for (int k = 0; k < 4096; k++)
        if (blocks[k].address == address) {
            munmap(address, blocks[k].size);
            blocks[k].address = NULL;
            return 1;
        }
    errno = 487; /* ERROR_INVALID_ADDRESS */
    return 0;
}

BOOL VirtualLock(void *address, size_t size) { return mlock(address, size) == 0; }
BOOL VirtualUnlock(void *address, size_t size) { return munlock(address, size) == 0; }
void *GetCurrentProcess(void) { return (void *)(intptr_t)-1; }
/* Linux keeps no working-set minimum; mlock's own limit decides whether VirtualLock succeeds. */
BOOL SetProcessWorkingSetSize(void *process, intptr_t minimum, intptr_t maximum) { return 1; }

#define GENERIC_READ 0x80000000u
#define GENERIC_WRITE 0x40000000u
#define CREATE_ALWAYS 2
#define FILE_FLAG_NO_BUFFERING 0x20000000u
#define FILE_FLAG_WRITE_THROUGH 0x80000000u
#define FILE_FLAG_DELETE_ON_CLOSE 0x04000000u

intptr_t CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, void *security,
                     uint32_t disposition, uint32_t flags, void *template_file)
{
    char path[4096];
    size_t n = 0;
    for (; name[n] && n < sizeof path - 1; n++) path[n] = name[n] < 128 ? (char)name[n] : '_';
    path[n] = 0;
    int mode = (access & GENERIC_WRITE) ? ((access & GENERIC_READ) ? O_RDWR : O_WRONLY) : O_RDONLY;
    if (disposition == CREATE_ALWAYS) mode |= O_CREAT | O_TRUNC;
    if (flags & FILE_FLAG_WRITE_THROUGH) mode |= O_DSYNC;
    int fd = open(path, mode | ((flags & FILE_FLAG_NO_BUFFERING) ? O_DIRECT : 0), 0600);
    if (fd < 0 && errno == EINVAL) fd = open(path, mode, 0600); /* a file system without direct I/O */
    if (fd < 0) { errno = errno == EACCES || errno == EPERM ? 5 : errno; return -1; } /* ERROR_ACCESS_DENIED */
    /* Deleted on close: on Linux the name goes now and the data when the last handle closes. */
    static int earlier = -1;
    if (flags & FILE_FLAG_DELETE_ON_CLOSE) {
        unlink(path);
        if (earlier >= 0) close(earlier);
        earlier = fd;
    }
    return fd;
}

/* Positioned transfers: the offset comes from the OVERLAPPED structure, as with a Windows handle. */
BOOL ReadFile(intptr_t fd, void *buffer, uint32_t count, uint32_t *done, struct Overlapped *at)
{
    ssize_t r = pread((int)fd, buffer, count, ((off_t)at->offsetHigh << 32) | at->offset);
    if (r < 0) return 0;
    *done = (uint32_t)r;
    if (r == 0) { errno = 38; return 0; } /* ERROR_HANDLE_EOF */
    return 1;
}

BOOL WriteFile(intptr_t fd, const void *buffer, uint32_t count, uint32_t *done, struct Overlapped *at)
{
    ssize_t r = pwrite((int)fd, buffer, count, ((off_t)at->offsetHigh << 32) | at->offset);
    if (r < 0) return 0;
    *done = (uint32_t)r;
    return 1;
}
