/* Stand-in for ZDCloudAPI.dll, the 之多云 (ZDCloud) screen reader's speech API. The screen reader
 * is a host that can't be had here: the stand-in accepts the calls and logs what it is given
 * (hostlog.h). Results are 0 for success. */
#include "../hostlog/hostlog.h"

int ZDCloudInit(void) { hostlog("ZDCloudAPI", "Init", NULL); return 0; }

int ZDCloudSpeak(const unsigned short *text, int interrupt)
{
    hostlog("ZDCloudAPI", interrupt ? "Speak interrupt" : "Speak", text);
    return 0;
}

int ZDCloudStop(void) { hostlog("ZDCloudAPI", "Stop", NULL); return 0; }
void ZDCloudFree(void) { hostlog("ZDCloudAPI", "Free", NULL); }
