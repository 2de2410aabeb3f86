/* Stand-in for dwmapi.dll (the Windows desktop window manager) with the export 005 calls. No DWM
 * draws title bars here (Mono's forms are X11 windows), so it knows no window and answers E_HANDLE. */
#include <stdint.h>

int DwmSetWindowAttribute(intptr_t window, int attribute, const void *value, int size) { return (int)0x80070006; }
