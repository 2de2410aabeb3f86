/* Stand-in for user32.dll (Windows windows, focus, foreground and hot keys) with the exports 005 calls.
 * Under Mono the forms are Mono's own X11 windows. Listing windows, reading their text and asking a
 * window to close reach them through Xlib (a control's handle is its X client window, whose parent
 * carries the control's text as _NET_WM_NAME; closing is the window manager's WM_DELETE_WINDOW
 * request, which Mono turns into WM_CLOSE; EndDialog closes the same way). Mono's windows carry no thread or process, so a
 * thread's windows are the top-level windows on this display. Everything else knows no window:
 * lookups find none and calls on a window fail and return zero, as Windows answers for a window
 * that does not exist. Global hot keys are not registered. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <pthread.h>
#include <X11/Xlib.h>
#include <X11/Xatom.h>

typedef int (*WindowVisitor)(intptr_t window, intptr_t value);

static pthread_mutex_t x_lock = PTHREAD_MUTEX_INITIALIZER;
static Display *x_display;
static XErrorHandler x_previous;

static int ignore_error(Display *display, XErrorEvent *error) { return 0; }

/* Our own connection, with X errors (a window closed meanwhile) ignored until x_end. */
static Display *x_begin(void)
{
    pthread_mutex_lock(&x_lock);
    if (!x_display && getenv("DISPLAY")) x_display = XOpenDisplay(NULL);
    if (x_display) x_previous = XSetErrorHandler(ignore_error);
    return x_display;
}

static void x_end(void)
{
    if (x_display) { XSync(x_display, False); XSetErrorHandler(x_previous); }
    pthread_mutex_unlock(&x_lock);
}

static int x_children(Display *display, Window window, Window **children, Window *parent)
{
    Window root, parent_window;
    unsigned int count = 0;
    *children = NULL;
    if (!XQueryTree(display, window, &root, &parent_window, children, &count)) count = 0;
    if (parent) *parent = parent_window;
    return (int)count;
}

/* Mono's handle of a control whose outer (whole) X window this is: its client window, the first child. */
static Window x_handle(Display *display, Window whole)
{
    Window *children, handle = whole;
    if (x_children(display, whole, &children, NULL) > 0) handle = children[0];
    if (children) XFree(children);
    return handle;
}

/* Appends the handles of the controls inside a client window, depth first, as EnumChildWindows visits them. */
static void x_descendants(Display *display, Window client, Window **list, int *count)
{
    Window *children;
    int n = x_children(display, client, &children, NULL);
    for (int i = 0; i < n; i++)
    {
        Window handle = x_handle(display, children[i]);
        *list = realloc(*list, (*count + 1) * sizeof(Window));
        (*list)[(*count)++] = handle;
        if (handle != children[i]) x_descendants(display, handle, list, count);
    }
    if (children) XFree(children);
}

static int x_visit(Window *list, int count, WindowVisitor visitor, intptr_t value)
{
    int i = 0;
    while (i < count && visitor((intptr_t)list[i], value)) i++;
    free(list);
    return count > 0;
}

int EnumWindows(WindowVisitor visitor, intptr_t value) { return 1; }

int EnumThreadWindows(uint32_t thread, WindowVisitor visitor, intptr_t value)
{
    Window *list = NULL, *children;
    int count = 0;
    Display *display = x_begin();
    if (display)
    {
        int n = x_children(display, DefaultRootWindow(display), &children, NULL);
        list = calloc(n + 1, sizeof(Window));
        for (int i = 0; i < n; i++) list[count++] = x_handle(display, children[i]);
        if (children) XFree(children);
    }
    x_end();
    return x_visit(list, count, visitor, value);
}

int EnumChildWindows(intptr_t parent, WindowVisitor visitor, intptr_t value)
{
    Window *list = NULL;
    int count = 0;
    Display *display = x_begin();
    if (display && parent) x_descendants(display, (Window)parent, &list, &count);
    x_end();
    return x_visit(list, count, visitor, value);
}

/* The UTF-8 name of a window as UTF-16, for characters of the basic plane. */
static int x_name(Display *display, Window window, uint16_t *text, int count)
{
    Atom type;
    int format, length = 0;
    unsigned long items, after;
    unsigned char *name = NULL;
    if (XGetWindowProperty(display, window, XInternAtom(display, "_NET_WM_NAME", False), 0, 65536, False,
                           XInternAtom(display, "UTF8_STRING", False), &type, &format, &items, &after, &name) != Success || !name)
        return -1;
    for (unsigned long i = 0; i < items && length < count - 1;)
    {
        unsigned c = name[i];
        int extra = c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= extra == 2 ? 0x0F : extra == 1 ? 0x1F : 0x7F;
        for (i++; extra-- > 0 && i < items; i++) c = c << 6 | (name[i] & 0x3F);
        text[length++] = (uint16_t)c;
    }
    text[length] = 0;
    XFree(name);
    return length;
}

int GetWindowText(intptr_t window, uint16_t *text, int count)
{
    Window *children, parent = 0;
    int length = -1;
    if (!text || count <= 0) return 0;
    text[0] = 0;
    Display *display = x_begin();
    if (display && window)
    {
        length = x_name(display, (Window)window, text, count);
        x_children(display, (Window)window, &children, &parent);
        if (children) XFree(children);
        if (length < 0 && parent) length = x_name(display, parent, text, count);
    }
    x_end();
    return length < 0 ? 0 : length;
}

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

intptr_t SendMessage(intptr_t window, int message, intptr_t wParam, intptr_t lParam) { return 0; }
/* WM_CLOSE (0x0010) reaches the window's outer X window as the window manager's close request. */
int PostMessage(intptr_t window, uint32_t message, intptr_t wParam, intptr_t lParam)
{
    Window *children, parent = 0;
    int sent = 0;
    Display *display = message == 0x0010 && window ? x_begin() : NULL;
    if (display)
    {
        x_children(display, (Window)window, &children, &parent);
        if (children) XFree(children);
        XEvent event = { 0 };
        event.xclient.type = ClientMessage;
        event.xclient.window = parent && parent != DefaultRootWindow(display) ? parent : (Window)window;
        event.xclient.message_type = XInternAtom(display, "WM_PROTOCOLS", False);
        event.xclient.format = 32;
        event.xclient.data.l[0] = XInternAtom(display, "WM_DELETE_WINDOW", False);
        event.xclient.data.l[1] = CurrentTime;
        sent = XSendEvent(display, event.xclient.window, False, NoEventMask, &event) != 0;
    }
    if (message == 0x0010 && window) x_end();
    return sent;
}

/* A dialog ends as it does when its close box is used: Mono's forms take no result from outside. */
int EndDialog(intptr_t window, intptr_t result) { return PostMessage(window, 0x0010, 0, 0); }

int RegisterHotKey(intptr_t window, int id, uint32_t modifiers, uint32_t key) { return 0; }
int UnregisterHotKey(intptr_t window, int id) { return 0; }
