/* Stand-in for user32.dll (Windows windows, focus, foreground and hot keys) with the exports 005 calls.
 * Under Mono the forms are Mono's own X11 windows, which Win32 calls cannot reach; so this library
 * knows no window: lookups and enumerations find none, and calls on a window fail and return zero,
 * as Windows answers for a window that does not exist. Global hot keys are not registered. */
#include <stdint.h>

typedef int (*WindowVisitor)(intptr_t window, intptr_t value);

int EnumWindows(WindowVisitor visitor, intptr_t value) { return 1; }
int EnumThreadWindows(uint32_t thread, WindowVisitor visitor, intptr_t value) { return 0; }
int EnumChildWindows(intptr_t parent, WindowVisitor visitor, intptr_t value) { return 0; }

int GetWindowText(intptr_t window, uint16_t *text, int count) { if (text && count > 0) text[0] = 0; return 0; }
int GetClassName(intptr_t window, uint16_t *name, int capacity) { if (name && capacity > 0) name[0] = 0; return 0; }
uint32_t GetWindowThreadProcessId(intptr_t window, uint32_t *process) { if (process) *process = 0; return 0; }

intptr_t GetForegroundWindow(void) { return 0; }
intptr_t GetFocus(void) { return 0; }
intptr_t SetFocus(intptr_t window) { return 0; }
intptr_t GetParent(intptr_t window) { return 0; }
intptr_t SetParent(intptr_t window, intptr_t parent) { return 0; }
intptr_t GetAncestor(intptr_t window, uint32_t flag) { return 0; }
intptr_t GetDlgItem(intptr_t window, int id) { return 0; }
intptr_t GetWindowLongPtrW(intptr_t window, int index) { return 0; }
intptr_t SetWindowLongPtrW(intptr_t window, int index, intptr_t value) { return 0; }

int SetForegroundWindow(intptr_t window) { return 0; }
/* No foreground lock exists here, so every process may already take the foreground. */
int AllowSetForegroundWindow(uint32_t processId) { return 1; }
int ShowWindow(intptr_t window, int command) { return 0; }
int ShowWindowAsync(intptr_t window, int command) { return 0; }
int SetWindowPos(intptr_t window, intptr_t after, int x, int y, int width, int height, uint32_t flags) { return 0; }
int EndDialog(intptr_t window, intptr_t result) { return 0; }

intptr_t SendMessage(intptr_t window, int message, intptr_t wParam, intptr_t lParam) { return 0; }
int PostMessage(intptr_t window, uint32_t message, intptr_t wParam, intptr_t lParam) { return 0; }

int RegisterHotKey(intptr_t window, int id, uint32_t modifiers, uint32_t key) { return 0; }
int UnregisterHotKey(intptr_t window, int id) { return 0; }
