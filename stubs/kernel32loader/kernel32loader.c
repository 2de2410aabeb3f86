/* Stand-in for kernel32.dll's library loading calls that 002's Win32NativeLibraryApi makes
 * (mapped for API_Speech.dll only): LoadLibraryExW, GetProcAddress and FreeLibrary over
 * dlopen, dlsym and dlclose. */
#include "../hostlog/hostlog.h"
#include <dlfcn.h>
#include <errno.h>

void *LoadLibraryExW(const unsigned short *fileName, void *file, unsigned int flags)
{
    (void)file; (void)flags;
    char *path = hostlog_utf8(fileName);
    void *module = path != NULL ? dlopen(path, RTLD_NOW | RTLD_LOCAL) : NULL;
    free(path);
    /* ERROR_FILE_NOT_FOUND, read back through SetLastError */
    if (module == NULL) errno = 2;
    return module;
}

void *GetProcAddress(void *module, const char *procedureName) { return dlsym(module, procedureName); }

int FreeLibrary(void *module) { return dlclose(module) == 0; }
