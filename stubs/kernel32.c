/*
 * Stand-in for the three functions of the Windows system library kernel32 that SqLite3 imports
 * (StringToPointer and PointerToString), for running under Mono on Linux. Built by src/SqLite.csproj
 * with gcc into libkernel32.so beside the assemblies. It is not Windows' kernel32.
 */
#include <stdlib.h>
#include <string.h>

/* There is one process heap: malloc's. Any non-zero value names it. */
void *GetProcessHeap(void)
{
    return (void *)1;
}

/* Allocates the bytes asked for on the process heap; like HeapAlloc with flags 0, they are not zeroed. */
void *HeapAlloc(void *heap, unsigned int flags, unsigned int bytes)
{
    (void)heap;
    (void)flags;
    return malloc(bytes);
}

/* Counts the bytes up to the first zero byte. */
int lstrlen(const char *str)
{
    return (int)strlen(str);
}
