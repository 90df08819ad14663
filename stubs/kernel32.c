/* Stand-in for Windows' kernel32.dll on Linux: a HANDLE is a file descriptor. */
#include <fcntl.h>
#include <poll.h>
#include <stdint.h>
#include <string.h>
#include <sys/eventfd.h>
#include <unistd.h>

intptr_t CreateEventW(void *attributes, int manualReset, int initialState, const uint16_t *name)
{ return eventfd(initialState != 0, EFD_NONBLOCK); }
int CloseHandle(intptr_t h) { return h && close(h) == 0; }
int SetEvent(intptr_t h) { return eventfd_write(h, 1) == 0; }
int ResetEvent(intptr_t h) { eventfd_t v; eventfd_read(h, &v); return 1; }

intptr_t CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, void *security, uint32_t disposition,
                     uint32_t flags, void *templateFile)
{
    char path[4096] = "";
    for (int i = 0; name[i] && i < 4095; i++)
        path[i] = (char)name[i];
    return open(strncmp(path, "\\\\.\\", 4) ? path : path + 4, O_RDWR | O_NOCTTY | O_NONBLOCK);
}
int SetCommMask(intptr_t h, uint32_t mask) { return 1; }
int PurgeComm(intptr_t h, uint32_t flags) { char buffer[256]; while (read(h, buffer, sizeof buffer) > 0); return 1; }

int WaitCommEvent(intptr_t h, uint32_t *mask, intptr_t *overlapped)
{
    dup2(h, overlapped[3]); /* the OVERLAPPED's hEvent becomes the port: signaled while data waits */
    return 0; /* pending */
}

uint32_t WaitForMultipleObjects(uint32_t count, const intptr_t *handles, int waitAll, uint32_t milliseconds)
{
    struct pollfd p[64]; /* MAXIMUM_WAIT_OBJECTS */
    for (uint32_t i = 0; i < count; i++)
        p[i] = (struct pollfd){ handles[i], POLLIN };
    if (poll(p, count, (int)milliseconds) > 0)
        for (uint32_t i = 0; i < count; i++)
            if (p[i].revents)
                return i;
    return 258; /* WAIT_TIMEOUT */
}
