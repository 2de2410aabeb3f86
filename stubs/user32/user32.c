/* Stand-in for user32.dll (Windows windows, focus, foreground and hot keys) with the exports 005 calls.
 * Under Mono the forms are Mono's own X11 windows. Listing windows, reading their text and asking a
 * window to close reach them through Xlib (a control's handle is its X client window, whose parent
 * carries the control's text as _NET_WM_NAME; closing is the window manager's WM_DELETE_WINDOW
 * request, which Mono turns into WM_CLOSE; EndDialog closes the same way). Mono's windows carry no thread or process, so a
 * thread's windows are the top-level windows on this display. Everything else knows no window:
 * lookups find none and calls on a window fail and return zero, as Windows answers for a window
 * that does not exist. Global hot keys are not registered. Another program's X window shows its process
 * (_NET_WM_PID), class (WM_CLASS) and GWLP_USERDATA (the CARDINAL property _WIN32_GWLP_USERDATA). The
 * foreground window is the top-level window holding the X input focus, or under the pointer while the
 * focus follows it (no window manager runs here). */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <pthread.h>
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>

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

int GetClassName(intptr_t window, uint16_t *name, int capacity)
{
    XClassHint hint = { 0 };
    int length = 0;
    if (!name || capacity <= 0) return 0;
    Display *display = x_begin();
    if (display && window && XGetClassHint(display, (Window)window, &hint) && hint.res_class)
        for (; hint.res_class[length] && length < capacity - 1; length++) name[length] = (unsigned char)hint.res_class[length];
    name[length] = 0;
    if (hint.res_name) XFree(hint.res_name);
    if (hint.res_class) XFree(hint.res_class);
    x_end();
    return length;
}

/* The first 32-bit item of a window's property, or -1 when it has none. */
static long x_cardinal(Display *display, Window window, const char *property)
{
    Atom type;
    int format;
    unsigned long items, after;
    unsigned char *data = NULL;
    long value = -1;
    if (XGetWindowProperty(display, window, XInternAtom(display, property, False), 0, 1, False, AnyPropertyType,
                           &type, &format, &items, &after, &data) == Success && data && items && format == 32)
        value = *(long *)data;
    if (data) XFree(data);
    return value;
}

/* A process has one thread here, numbered as the process. */
uint32_t GetWindowThreadProcessId(intptr_t window, uint32_t *process)
{
    long pid = -1;
    Display *display = x_begin();
    if (display && window) pid = x_cardinal(display, (Window)window, "_NET_WM_PID");
    x_end();
    if (process) *process = pid > 0 ? (uint32_t)pid : 0;
    return pid > 0 ? (uint32_t)pid : 0;
}

/* The handle of the top-level window that holds this X window. */
static Window x_top(Display *display, Window window)
{
    Window *children, parent = window, root = DefaultRootWindow(display);
    while (window && window != root)
    {
        x_children(display, window, &children, &parent);
        if (children) XFree(children);
        if (!parent || parent == root) return x_handle(display, window);
        window = parent;
    }
    return 0;
}

intptr_t GetForegroundWindow(void)
{
    Window focus = 0, root, child = 0;
    int revert, x, y, wx, wy;
    unsigned int mask;
    Display *display = x_begin();
    if (display)
    {
        XGetInputFocus(display, &focus, &revert);
        /* No window holds the focus (PointerRoot, None, or the root after a focused window closed): it follows the pointer. */
        if ((focus == PointerRoot || focus == None || focus == DefaultRootWindow(display))
            && XQueryPointer(display, DefaultRootWindow(display), &root, &child, &x, &y, &wx, &wy, &mask))
            focus = child;
        focus = focus == PointerRoot ? 0 : x_top(display, focus);
    }
    x_end();
    return (intptr_t)focus;
}
intptr_t GetFocus(void) { return 0; }
intptr_t SetFocus(intptr_t window) { return 0; }
intptr_t GetParent(intptr_t window) { return 0; }
intptr_t SetParent(intptr_t window, intptr_t parent) { return 0; }
/* GA_ROOT (2) is the top-level window; other ancestors are not known. */
intptr_t GetAncestor(intptr_t window, uint32_t flag)
{
    Window top = 0;
    Display *display = flag == 2 && window ? x_begin() : NULL;
    if (display) top = x_top(display, (Window)window);
    if (flag == 2 && window) x_end();
    return (intptr_t)top;
}
intptr_t GetDlgItem(intptr_t window, int id) { return 0; }
/* GWLP_USERDATA (-21) only. */
intptr_t GetWindowLongPtrW(intptr_t window, int index)
{
    long value = -1;
    Display *display = index == -21 && window ? x_begin() : NULL;
    if (display) value = x_cardinal(display, (Window)window, "_WIN32_GWLP_USERDATA");
    if (index == -21 && window) x_end();
    return value < 0 ? 0 : (intptr_t)value;
}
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
