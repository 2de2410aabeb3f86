/* Stand-in for vplatform.dll, the platform library of a Vocalizer (VE) resource package that 002's
 * VocalizerNative loads: it checks the versions and hands the engine stand-in (stubs/ve) its heap,
 * log and data handles, the data handle holding the package's data folders. */
#include "../hostlog/hostlog.h"

enum { InstallVersion = 0x520, PlatformVersion = 0x200, InvalidParameter = 0x80000002 };

typedef struct { unsigned short formatVersion; const char *binaryBrokerInfo; void *heap, *log, *data; } ve_install;
typedef struct { unsigned short formatVersion; unsigned int dataInstallCount; const unsigned short **dataInstallPaths; } platform_resources;
typedef struct { unsigned int count; char **paths; } platform_data;

static int heap, log;

unsigned int vplatform_GetInterfaces(ve_install *install, const platform_resources *resources)
{
    if (install == NULL || resources == NULL || install->formatVersion != InstallVersion || resources->formatVersion != PlatformVersion) return InvalidParameter;
    platform_data *data = calloc(1, sizeof *data);
    if (data == NULL || (data->paths = calloc(resources->dataInstallCount + 1, sizeof(char *))) == NULL) { free(data); return InvalidParameter; }
    for (unsigned int i = 0; i < resources->dataInstallCount; i++) data->paths[i] = hostlog_utf8(resources->dataInstallPaths[i]);
    data->count = resources->dataInstallCount;
    install->heap = &heap;
    install->log = &log;
    install->data = data;
    return 0;
}

unsigned int vplatform_ReleaseInterfaces(ve_install *install)
{
    if (install == NULL || install->data == NULL) return InvalidParameter;
    platform_data *data = install->data;
    for (unsigned int i = 0; i < data->count; i++) free(data->paths[i]);
    free(data->paths);
    free(data);
    install->heap = install->log = install->data = NULL;
    return 0;
}
