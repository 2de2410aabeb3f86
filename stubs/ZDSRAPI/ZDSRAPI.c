/* Stand-in for ZDSRAPI.dll, the 争渡 (ZDSR) screen reader's speech API. The screen reader is a
 * host that can't be had here: the stand-in accepts the calls and logs what it is given
 * (hostlog.h). InitTTS and Speak return 0 for success. */
#include "../hostlog/hostlog.h"

int InitTTS(int type, const unsigned short *channelName, int keyDownInterrupt)
{
    (void)type; (void)keyDownInterrupt;
    hostlog("ZDSRAPI", "InitTTS", channelName);
    return 0;
}

int Speak(const unsigned short *text, int interrupt)
{
    hostlog("ZDSRAPI", interrupt ? "Speak interrupt" : "Speak", text);
    return 0;
}

void StopSpeak(void) { hostlog("ZDSRAPI", "StopSpeak", NULL); }
