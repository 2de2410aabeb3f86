/* Stand-in for kernel32.dll with the exports 005 calls: thread ids, job objects, the named-pipe
 * server process id and AttachConsole. GetCurrentThreadId gives the calling thread's real id. Job objects are
 * accepted but hold nothing: a job handle is an open /dev/null descriptor (Mono closes SafeFileHandles
 * itself), and assigned processes are not ended with the job. Mono's pipes carry no server process id.
 * A process here already writes to the console (terminal) it was started from, so AttachConsole succeeds.
 * CreateSymbolicLinkW makes a symlink (the directory flag needs nothing extra here). */
#define _GNU_SOURCE
#include <fcntl.h>
#include <stdint.h>
#include <stdlib.h>
#include <sys/syscall.h>
#include <unistd.h>

uint32_t GetCurrentThreadId(void) { return (uint32_t)syscall(SYS_gettid); }

intptr_t CreateJobObjectW(void *attributes, const uint16_t *name) { return open("/dev/null", O_RDONLY | O_CLOEXEC); }

int SetInformationJobObject(intptr_t job, int information, void *limits, uint32_t length) { return 1; }
int AssignProcessToJobObject(intptr_t job, intptr_t process) { return 1; }

int GetNamedPipeServerProcessId(intptr_t pipe, uint32_t *serverProcessId) { if (serverProcessId) *serverProcessId = 0; return 0; }

int AttachConsole(int32_t processId) { (void)processId; return 1; }

/* UTF-16 path to a malloc'd UTF-8 string. */
static char *utf8(const uint16_t *text)
{
    size_t length = 0;
    while (text[length]) length++;
    char *result = malloc(length * 3 + 1), *out = result;
    for (size_t i = 0; i < length; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < length) c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) *out++ = c;
        else if (c < 0x800) { *out++ = 0xC0 | c >> 6; *out++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *out++ = 0xE0 | c >> 12; *out++ = 0x80 | (c >> 6 & 0x3F); *out++ = 0x80 | (c & 0x3F); }
        else { *out++ = 0xF0 | c >> 18; *out++ = 0x80 | (c >> 12 & 0x3F); *out++ = 0x80 | (c >> 6 & 0x3F); *out++ = 0x80 | (c & 0x3F); }
    }
    *out = 0;
    return result;
}

uint8_t CreateSymbolicLinkW(const uint16_t *link, const uint16_t *target, uint32_t flags)
{
    char *linkPath = utf8(link), *targetPath = utf8(target);
    int result = symlink(targetPath, linkPath);
    free(linkPath);
    free(targetPath);
    return result == 0;
}
