/*
 * Stand-in for the Windows host: the user32, kernel32, advapi32 and dwmapi functions that Open
 * Dwell calls, each doing its Windows job on X11 through its own Display connection (Xlib, XTest,
 * X-Resource, Xcursor, Shape). Built into libuser32.so; libkernel32.so, libadvapi32.so and
 * libdwmapi.so are the same library under the other names.
 *
 * Handles: an HWND is an X window id. The root handle of a window is the child of its top-level
 * window on the path to it (the top-level itself if it has no child), which is a form's Handle
 * under Mono. A top-level window is the one that carries WM_STATE, else the child of the root.
 */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/Xatom.h>
#include <X11/extensions/XTest.h>
#include <X11/extensions/XRes.h>
#include <X11/extensions/shape.h>
#include <X11/Xcursor/Xcursor.h>
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t UINT;
typedef intptr_t HWND;
typedef struct { int x, y; } POINT;
typedef struct { int left, top, right, bottom; } RECT;
typedef struct { int dx, dy; UINT data, flags, time; uintptr_t extra; } MOUSEINPUT;
typedef struct { UINT type; MOUSEINPUT mi; } INPUT;

static Display *dpy;
static XErrorHandler previous_handler;

/* Errors on this connection (a window that has gone) are answered by each call's return value;
 * errors on the program's own connection still go to its handler. */
static int ignore_own_errors(Display *display, XErrorEvent *error) {
    if (display == dpy) return 0;
    return previous_handler ? previous_handler(display, error) : 0;
}

static Display *display(void) {
    if (!dpy && (dpy = XOpenDisplay(NULL)) != NULL)
        previous_handler = XSetErrorHandler(ignore_own_errors);
    return dpy;
}

static Window root(void) { return DefaultRootWindow(dpy); }

static Window parent_of(Window w) {
    Window root_return, parent = None, *children = NULL;
    unsigned int count;
    if (!XQueryTree(dpy, w, &root_return, &parent, &children, &count)) return None;
    if (children) XFree(children);
    return parent;
}

/* Children bottom to top; the caller frees them with XFree. */
static Window *children_of(Window w, unsigned int *count) {
    Window root_return, parent, *children = NULL;
    *count = 0;
    if (!XQueryTree(dpy, w, &root_return, &parent, &children, count)) return NULL;
    return children;
}

static int has_wm_state(Window w) {
    Atom type = None;
    int format;
    unsigned long items, after;
    unsigned char *data = NULL;
    Atom wm_state = XInternAtom(dpy, "WM_STATE", False);
    if (XGetWindowProperty(dpy, w, wm_state, 0, 2, False, AnyPropertyType, &type, &format,
                           &items, &after, &data) != Success) return 0;
    int state = type != None && items > 0 ? (int)((unsigned long *)data)[0] + 1 : 0;
    if (data) XFree(data);
    return state; /* WM_STATE + 1: 0 when absent, 4 when iconic */
}

static Window find_wm_state(Window w) {
    if (has_wm_state(w)) return w;
    unsigned int count;
    Window *children = children_of(w, &count), found = None;
    for (unsigned int i = 0; i < count && found == None; i++) found = find_wm_state(children[i]);
    if (children) XFree(children);
    return found;
}

/* The application's top-level window below a child of the root: the one a window manager marks
 * with WM_STATE, else the child of the root itself. Without a window manager (no owner of WM_S<screen>)
 * there is nothing to look for below it. */
static Window client_window(Window w) {
    char name[16];
    snprintf(name, sizeof name, "WM_S%d", DefaultScreen(dpy));
    Atom manager = XInternAtom(dpy, name, False);
    Window found = XGetSelectionOwner(dpy, manager) != None ? find_wm_state(w) : None;
    return found != None ? found : w;
}

static HWND handle_below(Window top) {
    unsigned int count;
    Window *children = children_of(top, &count), below = count > 0 ? children[0] : top;
    if (children) XFree(children);
    return (HWND)below;
}

static Window child_of_root(Window w) {
    Window r = root();
    while (w != None && w != r) {
        Window parent = parent_of(w);
        if (parent == r) return w;
        w = parent;
    }
    return None;
}

static HWND root_handle(Window h) {
    Window path[64], r = root();
    int length = 0;
    for (Window w = h; w != None && w != r && length < 64; w = parent_of(w)) path[length++] = w;
    if (length == 0 || parent_of(path[length - 1]) != r) return 0;
    Window top = client_window(path[length - 1]);
    for (int i = 0; i < length; i++)
        if (path[i] == top) return i == 0 ? handle_below(top) : (HWND)path[i - 1];
    return handle_below(top);
}

static Window top_level(Window h) {
    Window outer = child_of_root(h);
    return outer != None ? client_window(outer) : None;
}

static pid_t pid_of(Window window) {
    XResClientIdSpec spec = { window, XRES_CLIENT_ID_PID_MASK };
    XResClientIdValue *ids = NULL;
    long count = 0;
    pid_t pid = 0;
    if (XResQueryClientIds(dpy, 1, &spec, &count, &ids) == Success) {
        for (long i = 0; i < count && pid <= 0; i++) pid = XResGetClientPid(&ids[i]);
        XResClientIdsDestroy(count, ids);
    }
    return pid > 0 ? pid : 0;
}

/* A disabled form of this process: Mono marks it with WM_HINTS input False. Other programs use
 * that hint for windows that never take the focus but do take clicks, as an on-screen keyboard. */
static int disabled_form(Window outer) {
    Window top = client_window(outer);
    XWMHints *hints = XGetWMHints(dpy, top);
    int declines = hints && (hints->flags & InputHint) && !hints->input;
    if (hints) XFree(hints);
    return declines && pid_of(top) == getpid();
}

static Window window_at(int x, int y) {
    unsigned int count;
    Window *children = children_of(root(), &count), found = None;
    for (int i = (int)count - 1; i >= 0 && found == None; i--) {
        XWindowAttributes a;
        if (!XGetWindowAttributes(dpy, children[i], &a) || a.map_state != IsViewable) continue;
        if (x < a.x || y < a.y || x >= a.x + a.width + 2 * a.border_width ||
            y >= a.y + a.height + 2 * a.border_width || disabled_form(children[i])) continue;
        Window w = children[i], child = None;
        int local_x, local_y;
        while (XTranslateCoordinates(dpy, root(), w, x, y, &local_x, &local_y, &child) && child != None)
            w = child;
        found = w;
    }
    if (children) XFree(children);
    return found;
}

/* Windows never hands a click to a disabled window; on X an empty input shape lets it through. */
static void pass_disabled_windows_through(void) {
    unsigned int count;
    Window *children = children_of(root(), &count);
    for (unsigned int i = 0; i < count; i++) {
        XWindowAttributes a;
        if (XGetWindowAttributes(dpy, children[i], &a) && a.map_state == IsViewable &&
            disabled_form(children[i]))
            XShapeCombineRectangles(dpy, children[i], ShapeInput, 0, 0, NULL, 0, ShapeSet, Unsorted);
    }
    if (children) XFree(children);
}

static void send_mouse(UINT flags, int dx, int dy) {
    if (flags & 0x0001) { /* MOUSEEVENTF_MOVE */
        if (flags & 0x8000) /* ABSOLUTE: 0..65535 across the (virtual) desktop */
            XTestFakeMotionEvent(dpy, -1,
                                 (int)((int64_t)dx * DisplayWidth(dpy, DefaultScreen(dpy)) / 65536),
                                 (int)((int64_t)dy * DisplayHeight(dpy, DefaultScreen(dpy)) / 65536), 0);
        else
            XTestFakeRelativeMotionEvent(dpy, dx, dy, 0);
    }
    if (flags & (0x0002 | 0x0008)) pass_disabled_windows_through();
    if (flags & 0x0002) XTestFakeButtonEvent(dpy, 1, True, 0);
    if (flags & 0x0004) XTestFakeButtonEvent(dpy, 1, False, 0);
    if (flags & 0x0008) XTestFakeButtonEvent(dpy, 3, True, 0);
    if (flags & 0x0010) XTestFakeButtonEvent(dpy, 3, False, 0);
}

UINT SendInput(UINT count, INPUT *inputs, int size) {
    if (size != (int)sizeof(INPUT) || !display()) return 0;
    UINT sent = 0;
    for (; sent < count && inputs[sent].type == 0; sent++)
        send_mouse(inputs[sent].mi.flags, inputs[sent].mi.dx, inputs[sent].mi.dy);
    XSync(dpy, False);
    return sent;
}

void mouse_event(UINT flags, UINT dx, UINT dy, UINT data, uintptr_t extra) {
    if (!display()) return;
    send_mouse(flags, (int)dx, (int)dy);
    XSync(dpy, False);
}

static int query_pointer(int *x, int *y, unsigned int *mask) {
    Window root_return, child;
    int local_x, local_y;
    return display() && XQueryPointer(dpy, root(), &root_return, &child, x, y, &local_x, &local_y, mask);
}

short GetAsyncKeyState(int key) {
    int x, y;
    unsigned int mask;
    unsigned int button = key == 1 ? Button1Mask : key == 2 ? Button3Mask : 0; /* VK_LBUTTON, VK_RBUTTON */
    return button && query_pointer(&x, &y, &mask) && (mask & button) ? (short)0x8000 : 0;
}

BOOL GetPhysicalCursorPos(POINT *point) {
    unsigned int mask;
    return query_pointer(&point->x, &point->y, &mask);
}

HWND WindowFromPoint(POINT point) { return display() ? (HWND)window_at(point.x, point.y) : 0; }
HWND WindowFromPhysicalPoint(POINT point) { return WindowFromPoint(point); }

HWND GetAncestor(HWND window, UINT flags) {
    if (!window || !display()) return 0;
    return flags == 2 ? root_handle((Window)window) : 0; /* GA_ROOT */
}

HWND GetForegroundWindow(void) {
    Window focus;
    int revert;
    if (!display() || !XGetInputFocus(dpy, &focus, &revert)) return 0;
    return focus == None || focus == PointerRoot || focus == root() ? 0 : root_handle(focus);
}

UINT GetWindowThreadProcessId(HWND window, UINT *process) {
    pid_t pid = window && display() ? pid_of((Window)window) : 0;
    if (process) *process = (UINT)pid;
    return (UINT)pid; /* no threads on X: the process id stands for the thread */
}

BOOL GetWindowRect(HWND window, RECT *rect) {
    XWindowAttributes a;
    Window child;
    int x, y;
    if (!window || !display() || !XGetWindowAttributes(dpy, (Window)window, &a) ||
        !XTranslateCoordinates(dpy, (Window)window, root(), 0, 0, &x, &y, &child)) return 0;
    rect->left = x; rect->top = y; rect->right = x + a.width; rect->bottom = y + a.height;
    return 1;
}

int DwmGetWindowAttribute(HWND window, UINT attribute, RECT *value, UINT size) {
    /* DWMWA_EXTENDED_FRAME_BOUNDS: the window's rectangle; anything else is E_INVALIDARG. */
    return attribute == 9 && size >= sizeof(RECT) && GetWindowRect(window, value) ? 0 : (int)0x80070057;
}

BOOL IsWindowVisible(HWND window) {
    XWindowAttributes a;
    return window && display() && XGetWindowAttributes(dpy, (Window)window, &a) && a.map_state == IsViewable;
}

BOOL IsIconic(HWND window) {
    Window top;
    return window && display() && (top = top_level((Window)window)) != None && has_wm_state(top) == 1 + IconicState;
}

BOOL ShowWindowAsync(HWND window, int command) {
    Window top;
    if (!window || !display() || (top = top_level((Window)window)) == None) return 0;
    if (command == 6) XIconifyWindow(dpy, top, DefaultScreen(dpy)); /* SW_MINIMIZE */
    else if (command == 9) XMapRaised(dpy, top);                    /* SW_RESTORE */
    else return 0;
    XFlush(dpy);
    return 1;
}

static int class_of(Window w, char *name, int length) {
    XClassHint hint = { NULL, NULL };
    if (!XGetClassHint(dpy, w, &hint)) return 0;
    int copied = 0;
    if (hint.res_class) { strncpy(name, hint.res_class, length - 1); name[length - 1] = 0; copied = 1; }
    if (hint.res_name) XFree(hint.res_name);
    if (hint.res_class) XFree(hint.res_class);
    return copied;
}

static int utf16_equals(const uint16_t *wide, const char *narrow) {
    for (; *wide && *narrow; wide++, narrow++) if (*wide != (unsigned char)*narrow) return 0;
    return *wide == 0 && *narrow == 0;
}

int GetClassName(HWND window, uint16_t *name, int length) {
    char found[256];
    Window top;
    if (!window || length <= 0 || !display()) return 0;
    if (!class_of((Window)window, found, sizeof found) &&
        ((top = top_level((Window)window)) == None || !class_of(top, found, sizeof found))) return 0;
    int i = 0;
    for (; found[i] && i < length - 1; i++) name[i] = (unsigned char)found[i];
    name[i] = 0;
    return i;
}

HWND FindWindow(const uint16_t *class_name, const uint16_t *title) {
    unsigned int count;
    HWND found = 0;
    if (!display()) return 0;
    Window *children = children_of(root(), &count);
    for (int i = (int)count - 1; i >= 0 && !found; i--) {
        Window top = client_window(children[i]);
        char name[256];
        char *window_title = NULL;
        int matches = (!class_name || (class_of(top, name, sizeof name) && utf16_equals(class_name, name))) &&
                      (!title || (XFetchName(dpy, top, &window_title) && window_title && utf16_equals(title, window_title)));
        if (window_title) XFree(window_title);
        if (matches) found = root_handle(top);
    }
    if (children) XFree(children);
    return found;
}

BOOL SetWindowPos(HWND window, HWND after, int x, int y, int width, int height, UINT flags) {
    Window outer;
    if (!window || !display() || (outer = child_of_root((Window)window)) == None) return 0;
    if (after == -1) XRaiseWindow(dpy, outer); /* HWND_TOPMOST */
    XFlush(dpy);
    return 1;
}

int GetWindowLong(HWND window, int index) { return 0; /* X keeps no topmost style */ }

HWND GetTopWindow(HWND parent) {
    unsigned int count;
    HWND top = 0;
    if (parent || !display()) return 0;
    Window *children = children_of(root(), &count);
    if (count > 0) top = root_handle(children[count - 1]);
    if (children) XFree(children);
    return top;
}

HWND GetWindow(HWND window, UINT command) {
    unsigned int count;
    HWND next = 0;
    Window outer;
    if (command != 2 || !window || !display() || (outer = child_of_root((Window)window)) == None) return 0;
    Window *children = children_of(root(), &count); /* GW_HWNDNEXT: the next one down */
    for (unsigned int i = 1; i < count; i++) if (children[i] == outer) next = root_handle(children[i - 1]);
    if (children) XFree(children);
    return next;
}

BOOL GetClipCursor(RECT *rect) {
    if (!display()) return 0;
    rect->left = 0; rect->top = 0; /* nothing is clipped on X */
    rect->right = DisplayWidth(dpy, DefaultScreen(dpy));
    rect->bottom = DisplayHeight(dpy, DefaultScreen(dpy));
    return 1;
}

BOOL ReleaseCapture(void) { return 1; }

/* Windows' modal loops dispatch the calling thread's messages while they run, so a form sees its
 * own moves before the loop returns. Under Mono that is Application.DoEvents; nothing is pumped
 * where the runtime's embedding functions are not found. */
static void pump_messages(void) {
    static void *(*image_loaded)(const char *);
    static void *(*class_from_name)(void *, const char *, const char *);
    static void *(*method_from_name)(void *, const char *, int);
    static void *(*runtime_invoke)(void *, void *, void **, void **);
    static void *do_events;
    if (!do_events) {
        image_loaded = (void *(*)(const char *))dlsym(RTLD_DEFAULT, "mono_image_loaded");
        class_from_name = (void *(*)(void *, const char *, const char *))dlsym(RTLD_DEFAULT, "mono_class_from_name");
        method_from_name = (void *(*)(void *, const char *, int))dlsym(RTLD_DEFAULT, "mono_class_get_method_from_name");
        runtime_invoke = (void *(*)(void *, void *, void **, void **))dlsym(RTLD_DEFAULT, "mono_runtime_invoke");
        void *image = image_loaded && class_from_name && method_from_name && runtime_invoke
                          ? image_loaded("System.Windows.Forms") : NULL;
        void *application = image ? class_from_name(image, "System.Windows.Forms", "Application") : NULL;
        do_events = application ? method_from_name(application, "DoEvents", 0) : NULL;
        if (!do_events) return;
    }
    void *exception = NULL;
    runtime_invoke(do_events, NULL, NULL, &exception);
}

/* WM_NCLBUTTONDOWN with HTCAPTION: the move loop. The top-level window follows the pointer while
 * button 1 is down, and the call returns on release. */
intptr_t SendMessage(HWND window, int message, intptr_t wparam, intptr_t lparam) {
    Window outer;
    XWindowAttributes a;
    int start_x, start_y, x, y;
    unsigned int mask;
    if (message != 0xA1 || wparam != 2 || !display() || (outer = child_of_root((Window)window)) == None ||
        !XGetWindowAttributes(dpy, outer, &a) || !query_pointer(&start_x, &start_y, &mask)) return 0;
    while (query_pointer(&x, &y, &mask) && (mask & Button1Mask)) {
        XMoveWindow(dpy, outer, a.x + x - start_x, a.y + y - start_y);
        XSync(dpy, False);
        pump_messages();
        usleep(10000);
    }
    pump_messages();
    return 0;
}

BOOL SetProcessDPIAware(void) { return 1; }
BOOL IsProcessDPIAware(void) { return 1; }
UINT GetDpiForWindow(HWND window) { return 96; }
BOOL RegisterRawInputDevices(void *devices, UINT count, UINT size) { return 1; }
/* No raw input reaches Mono's message queue, so no WM_INPUT handle is ever valid. */
UINT GetRawInputData(void *input, UINT command, void *data, UINT *size, UINT header) { return (UINT)-1; }

/* A cursor resource: hotspot, BITMAPINFOHEADER of double height, 32-bit BGRA rows bottom-up, and
 * the AND mask; it becomes an X cursor (premultiplied ARGB, top-down). */
intptr_t CreateIconFromResourceEx(const uint8_t *bits, UINT size, BOOL icon, UINT version,
                                  int width_wanted, int height_wanted, UINT flags) {
    int32_t header_size, width, height;
    uint16_t hot_x, hot_y, bit_count;
    if (icon || size < 44 || !display()) return 0;
    memcpy(&hot_x, bits, 2); memcpy(&hot_y, bits + 2, 2);
    memcpy(&header_size, bits + 4, 4); memcpy(&width, bits + 8, 4); memcpy(&height, bits + 12, 4);
    memcpy(&bit_count, bits + 18, 2);
    height /= 2;
    if (header_size < 40 || bit_count != 32 || width <= 0 || height <= 0 || width > 1024 || height > 1024 ||
        size < 4 + (UINT)header_size + (UINT)(width * height * 4)) return 0;
    XcursorImage *image = XcursorImageCreate(width, height);
    if (!image) return 0;
    image->xhot = hot_x < width ? hot_x : width - 1;
    image->yhot = hot_y < height ? hot_y : height - 1;
    const uint8_t *pixels = bits + 4 + header_size;
    for (int row = 0; row < height; row++)
        for (int column = 0; column < width; column++) {
            const uint8_t *p = pixels + ((height - 1 - row) * width + column) * 4;
            uint32_t a = p[3];
            image->pixels[row * width + column] =
                a << 24 | (p[2] * a / 255) << 16 | (p[1] * a / 255) << 8 | p[0] * a / 255;
        }
    Cursor cursor = XcursorImageLoadCursor(dpy, image);
    XcursorImageDestroy(image);
    return (intptr_t)cursor;
}

BOOL DestroyCursor(intptr_t cursor) {
    if (!cursor || !display()) return 0;
    XFreeCursor(dpy, (Cursor)cursor);
    XFlush(dpy);
    return 1;
}

/* OCR_NORMAL becomes the root window's cursor; the system owns the cursor from here on. */
BOOL SetSystemCursor(intptr_t cursor, UINT id) {
    if (!cursor || id != 32512 || !display()) return 0;
    XDefineCursor(dpy, root(), (Cursor)cursor);
    XFreeCursor(dpy, (Cursor)cursor);
    XSync(dpy, False);
    return 1;
}

BOOL SystemParametersInfo(UINT action, UINT parameter, void *value, UINT update) {
    if (action != 0x0057 || !display()) return 0; /* SPI_SETCURSORS: the user's pointers again */
    XUndefineCursor(dpy, root());
    XSync(dpy, False);
    return 1;
}

/* kernel32 and advapi32: this process, and a token without UIAccess. */
intptr_t GetCurrentProcess(void) { return -1; }
BOOL CloseHandle(intptr_t handle) { return 1; }
BOOL OpenProcessToken(intptr_t process, UINT access, intptr_t *token) { *token = 4; return 1; }
BOOL GetTokenInformation(intptr_t token, int information, int *value, int size, int *needed) {
    if (information != 26 || size < 4) return 0; /* TokenUIAccess */
    *value = 0;
    *needed = 4;
    return 1;
}
