/* Stand-in for uxtheme.dll (Windows visual styles) with the export 005 calls. Mono's WinForms
 * draws its own controls, so no native window takes a theme: it answers E_HANDLE. */
#include <stdint.h>

int SetWindowTheme(intptr_t window, const uint16_t *subAppName, const uint16_t *subIdList) { return (int)0x80070006; }
