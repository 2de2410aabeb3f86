/* Stand-in for byctrl.dll, the 保益 (Boy) screen reader's control API. The screen reader is a host
 * that can't be had here: the stand-in reports as running, accepts the calls and logs what it is
 * given (hostlog.h). Results are 0 for success. */
#include "../hostlog/hostlog.h"

int BoyCtrlInitialize(const unsigned short *logPath) { hostlog("byctrl", "Initialize", logPath); return 0; }
int BoyCtrlIsReaderRunning(void) { return 1; }

int BoyCtrlSpeak(const unsigned short *text, int withSlave, int append, int allowBreak, void *onCompletion)
{
    (void)withSlave; (void)allowBreak; (void)onCompletion;
    hostlog("byctrl", append ? "Speak append" : "Speak", text);
    return 0;
}

int BoyCtrlStopSpeaking(int withSlave) { (void)withSlave; hostlog("byctrl", "StopSpeaking", NULL); return 0; }
void BoyCtrlUninitialize(void) { hostlog("byctrl", "Uninitialize", NULL); }
