/* Stand-in for Tolk_ZY.dll, a build of the Tolk screen-reader abstraction library. The screen
 * readers behind it are hosts that can't be had here: the stand-in detects one reader named
 * "Stand-in", accepts the calls and logs what it is given (hostlog.h). */
#include "../hostlog/hostlog.h"

static const unsigned short readerName[] = { 'S', 't', 'a', 'n', 'd', '-', 'i', 'n', 0 };

void Tolk_Load(void) { hostlog("Tolk_ZY", "Load", NULL); }
const unsigned short *Tolk_DetectScreenReader(void) { return readerName; }

int Tolk_Output(const unsigned short *text, int interrupt)
{
    hostlog("Tolk_ZY", interrupt ? "Output interrupt" : "Output", text);
    return 1;
}

int Tolk_Silence(void) { hostlog("Tolk_ZY", "Silence", NULL); return 1; }
void Tolk_Unload(void) { hostlog("Tolk_ZY", "Unload", NULL); }
