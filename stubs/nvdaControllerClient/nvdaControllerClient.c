/* Stand-in for nvdaControllerClient.dll, NVDA's controller client. The NVDA screen reader is a
 * host that can't be had here: the stand-in reports as running and logs what it is given
 * (hostlog.h). Results are error_status_t: 0 for success. */
#include "../hostlog/hostlog.h"

int nvdaController_testIfRunning(void) { return 0; }
int nvdaController_speakText(const unsigned short *text) { hostlog("nvdaControllerClient", "speakText", text); return 0; }
int nvdaController_cancelSpeech(void) { hostlog("nvdaControllerClient", "cancelSpeech", NULL); return 0; }
