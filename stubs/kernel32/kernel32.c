/* Stand-in for kernel32.dll with the exports 005 calls: thread ids, job objects, the named-pipe
 * server process id and AttachConsole. GetCurrentThreadId gives the calling thread's real id. Job objects are
 * accepted but hold nothing: a job handle is an open /dev/null descriptor (Mono closes SafeFileHandles
 * itself), and assigned processes are not ended with the job. Mono's pipes carry no server process id.
 * A process here already writes to the console (terminal) it was started from, so AttachConsole succeeds. */
#define _GNU_SOURCE
#include <fcntl.h>
#include <stdint.h>
#include <sys/syscall.h>
#include <unistd.h>

uint32_t GetCurrentThreadId(void) { return (uint32_t)syscall(SYS_gettid); }

intptr_t CreateJobObjectW(void *attributes, const uint16_t *name) { return open("/dev/null", O_RDONLY | O_CLOEXEC); }

int SetInformationJobObject(intptr_t job, int information, void *limits, uint32_t length) { return 1; }
int AssignProcessToJobObject(intptr_t job, intptr_t process) { return 1; }

int GetNamedPipeServerProcessId(intptr_t pipe, uint32_t *serverProcessId) { if (serverProcessId) *serverProcessId = 0; return 0; }

int AttachConsole(int32_t processId) { (void)processId; return 1; }
