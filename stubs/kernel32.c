/* Stand-in for Windows' kernel32.dll, the host these Linux machines lack: a HANDLE is a file descriptor.
   gcc -shared -fPIC -o stubs/kernel32.dll.so stubs/kernel32.c; found through LD_LIBRARY_PATH. */
#include <stdint.h>
#include <sys/eventfd.h>
#include <unistd.h>

intptr_t CreateEventW(void *attributes, int manualReset, int initialState, const uint16_t *name)
{
    return eventfd(initialState != 0, EFD_NONBLOCK);
}

int CloseHandle(intptr_t h)
{
    return close(h) == 0;
}
