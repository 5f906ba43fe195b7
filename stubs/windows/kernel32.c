/* Stand-in for the Windows kernel32.dll calls the plug-in makes (CoopWindow, Ui/WindowsClipboard), built
 * by the build as libkernel32.dll.so, the name DllImport("kernel32.dll") finds on Linux. Global memory is
 * plain malloc memory that never moves, so a handle is its own address. */
#include <stdint.h>
#include <stdlib.h>
#include <unistd.h>
#include <sys/syscall.h>

typedef int BOOL;

uint32_t GetCurrentThreadId(void) { return (uint32_t)syscall(SYS_gettid); }

/* GMEM_ZEROINIT (0x40) zeroes the block; the other flags change nothing here. */
void *GlobalAlloc(uint32_t flags, size_t bytes)
{
    if (bytes == 0) bytes = 1;
    return (flags & 0x40) ? calloc(1, bytes) : malloc(bytes);
}

void *GlobalLock(void *mem) { return mem; }

/* FALSE: no lock left on the block. */
BOOL GlobalUnlock(void *mem) { return 0; }

/* NULL when freed. */
void *GlobalFree(void *mem)
{
    free(mem);
    return 0;
}
