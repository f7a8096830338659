/*
 * Stand-in for Windows' user32.dll on X11 (built as libuser32.so; Mono loads it beside
 * EvidenceTool.exe for DllImport("user32.dll")). It exports only the functions that
 * ScreenCapture declares and does their work on the X display: a window handle is an X window id.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <X11/extensions/XTest.h>

typedef intptr_t HWND;
typedef int (*WNDENUMPROC)(HWND, intptr_t);
typedef struct { int left, top, right, bottom; } RECT;
typedef struct { int x, y; } POINT;
/* INPUT as ScreenCapture declares it: type at 0, MOUSEINPUT at 8. */
typedef struct { int dx, dy, mouseData; unsigned flags, time; intptr_t extra; } MOUSEINPUT;
typedef struct { unsigned type; unsigned pad; MOUSEINPUT mi; } INPUT;

#define MOUSEEVENTF_WHEEL 0x0800
#define WHEEL_DELTA 120
#define SW_RESTORE 9

static Display *display;

static int ignore_errors(Display *d, XErrorEvent *e) { (void)d; (void)e; return 0; }

static Display *user32_display(void)
{
    if (!display) {
        display = XOpenDisplay(NULL);
        XSetErrorHandler(ignore_errors);
    }
    return display;
}

static int attributes(HWND hwnd, XWindowAttributes *a)
{
    return user32_display() && hwnd && XGetWindowAttributes(display, (Window)hwnd, a);
}

/* Visits the children of parent (all descendants when deep); returns 0 once the callback stops. */
static int visit(Window parent, int deep, int viewable_only, WNDENUMPROC callback, intptr_t param)
{
    Window root, up, *children = NULL;
    unsigned count = 0;
    int go = 1;
    if (!XQueryTree(display, parent, &root, &up, &children, &count)) return 1;
    for (unsigned i = 0; i < count && go; i++) {
        XWindowAttributes a;
        if (viewable_only && (!XGetWindowAttributes(display, children[i], &a) || a.map_state != IsViewable))
            continue;
        go = callback((HWND)children[i], param) && (!deep || visit(children[i], 1, 0, callback, param));
    }
    if (children) XFree(children);
    return go;
}

int EnumWindows(WNDENUMPROC callback, intptr_t param)
{
    if (!user32_display()) return 0;
    visit(DefaultRootWindow(display), 0, 1, callback, param);
    return 1;
}

int EnumChildWindows(HWND hwnd, WNDENUMPROC callback, intptr_t param)
{
    if (!user32_display()) return 0;
    visit((Window)hwnd, 1, 0, callback, param);
    return 1;
}

int IsWindow(HWND hwnd) { XWindowAttributes a; return attributes(hwnd, &a); }

int IsWindowVisible(HWND hwnd) { XWindowAttributes a; return attributes(hwnd, &a) && a.map_state == IsViewable; }

static long window_property(HWND hwnd, const char *name, Atom type)
{
    Atom actual; int format; unsigned long count, after; unsigned char *data = NULL;
    long value = -1;
    if (XGetWindowProperty(display, (Window)hwnd, XInternAtom(display, name, False), 0, 1, False, type,
            &actual, &format, &count, &after, &data) == Success && data && count > 0)
        value = format == 32 ? *(long *)data : *(uint32_t *)data;
    if (data) XFree(data);
    return value;
}

int IsIconic(HWND hwnd)
{
    /* 3 is IconicState in the ICCCM WM_STATE property. */
    return IsWindow(hwnd) && window_property(hwnd, "WM_STATE", AnyPropertyType) == 3;
}

int ShowWindow(HWND hwnd, int cmd)
{
    int was_visible = IsWindowVisible(hwnd);
    if (!IsWindow(hwnd)) return 0;
    if (cmd == SW_RESTORE) {
        XMapRaised(display, (Window)hwnd);
        XSync(display, False);
    }
    return was_visible;
}

int SetForegroundWindow(HWND hwnd)
{
    if (!IsWindowVisible(hwnd)) return 0;
    /* Raised only: without a window manager the tool could not take the input focus back. */
    XRaiseWindow(display, (Window)hwnd);
    XSync(display, False);
    return 1;
}

/* X cannot draw a window into the DC that Mono hands out: FALSE lets the caller copy the screen. */
int PrintWindow(HWND hwnd, intptr_t hdc, unsigned flags) { (void)hwnd; (void)hdc; (void)flags; return 0; }

int GetWindowRect(HWND hwnd, RECT *rect)
{
    XWindowAttributes a;
    Window child;
    int x, y;
    if (!attributes(hwnd, &a)
        || !XTranslateCoordinates(display, (Window)hwnd, a.root, 0, 0, &x, &y, &child)) return 0;
    rect->left = x;
    rect->top = y;
    rect->right = x + a.width;
    rect->bottom = y + a.height;
    return 1;
}

unsigned GetWindowThreadProcessId(HWND hwnd, unsigned *pid)
{
    long value = IsWindow(hwnd) ? window_property(hwnd, "_NET_WM_PID", XA_CARDINAL) : -1;
    *pid = value < 0 ? 0 : (unsigned)value;
    return *pid;
}

/* Copies UTF-8 text into a UTF-16 buffer of max units, NUL included; returns the units written. */
static int to_utf16(const unsigned char *s, uint16_t *out, int max)
{
    int n = 0;
    if (max <= 0) return 0;
    while (s && *s && n < max - 1) {
        unsigned c = *s++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more ? 0x3F >> more : 0x7F;
        for (; more > 0 && (*s & 0xC0) == 0x80; more--) c = c << 6 | (*s++ & 0x3F);
        if (c >= 0x10000) {
            if (n + 2 > max - 1) break;
            c -= 0x10000;
            out[n++] = (uint16_t)(0xD800 | c >> 10);
            c = 0xDC00 | (c & 0x3FF);
        }
        out[n++] = (uint16_t)c;
    }
    out[n] = 0;
    return n;
}

int GetWindowTextW(HWND hwnd, uint16_t *text, int max)
{
    Atom actual; int format; unsigned long count, after; unsigned char *data = NULL;
    char *name = NULL;
    int n;
    if (!IsWindow(hwnd)) return to_utf16(NULL, text, max);
    if (XGetWindowProperty(display, (Window)hwnd, XInternAtom(display, "_NET_WM_NAME", False), 0, 4096, False,
            XInternAtom(display, "UTF8_STRING", False), &actual, &format, &count, &after, &data) == Success
        && data && count > 0) {
        n = to_utf16(data, text, max);
    } else {
        XFetchName(display, (Window)hwnd, &name);
        n = to_utf16((unsigned char *)name, text, max);
    }
    if (data) XFree(data);
    if (name) XFree(name);
    return n;
}

int GetClassNameW(HWND hwnd, uint16_t *name, int max)
{
    XClassHint hint = { NULL, NULL };
    int n;
    if (!IsWindow(hwnd) || !XGetClassHint(display, (Window)hwnd, &hint)) return to_utf16(NULL, name, max);
    n = to_utf16((unsigned char *)hint.res_class, name, max);
    XFree(hint.res_name);
    XFree(hint.res_class);
    return n;
}

int GetCursorPos(POINT *point)
{
    Window root, child;
    int wx, wy;
    unsigned mask;
    if (!user32_display()) return 0;
    return XQueryPointer(display, DefaultRootWindow(display), &root, &child, &point->x, &point->y, &wx, &wy, &mask);
}

int SetCursorPos(int x, int y)
{
    if (!user32_display()) return 0;
    XWarpPointer(display, None, DefaultRootWindow(display), 0, 0, 0, 0, x, y);
    XSync(display, False);
    return 1;
}

/* Only wheel input: button 4 (up) or 5 (down) once per WHEEL_DELTA of mouseData. */
unsigned SendInput(unsigned count, INPUT *inputs, int size)
{
    if (!user32_display()) return 0;
    for (unsigned i = 0; i < count; i++) {
        const INPUT *input = (const INPUT *)((const char *)inputs + (size_t)i * size);
        if (!(input->mi.flags & MOUSEEVENTF_WHEEL)) continue;
        int notches = input->mi.mouseData / WHEEL_DELTA;
        unsigned button = notches > 0 ? 4 : 5;
        for (int n = abs(notches); n > 0; n--) {
            XTestFakeButtonEvent(display, button, True, CurrentTime);
            XTestFakeButtonEvent(display, button, False, CurrentTime);
        }
    }
    XSync(display, False);
    return count;
}

unsigned GetDpiForWindow(HWND hwnd)
{
    int screen;
    if (!IsWindow(hwnd)) return 0;
    screen = DefaultScreen(display);
    return DisplayWidthMM(display, screen) > 0
        ? (unsigned)(DisplayWidth(display, screen) * 25.4 / DisplayWidthMM(display, screen) + 0.5)
        : 96;
}

static __thread intptr_t dpi_context = -1;

intptr_t SetThreadDpiAwarenessContext(intptr_t context)
{
    intptr_t previous = dpi_context;
    dpi_context = context;
    return previous;
}
