/*
 * Stand-in for Windows' dwmapi.dll on X11 (built as libdwmapi.so beside EvidenceTool.exe).
 * X draws no shadow, so the extended frame bounds are the window's rectangle, and a viewable
 * window is never cloaked.
 */
#include <stdint.h>

typedef struct { int left, top, right, bottom; } RECT;

int GetWindowRect(intptr_t hwnd, RECT *rect);
int IsWindowVisible(intptr_t hwnd);

#define DWMWA_EXTENDED_FRAME_BOUNDS 9
#define DWMWA_CLOAKED 14
#define E_INVALIDARG ((int)0x80070057)
#define E_FAIL ((int)0x80004005)

int DwmGetWindowAttribute(intptr_t hwnd, int attribute, void *value, int size)
{
    if (attribute == DWMWA_EXTENDED_FRAME_BOUNDS && size >= (int)sizeof(RECT))
        return GetWindowRect(hwnd, (RECT *)value) ? 0 : E_FAIL;
    if (attribute == DWMWA_CLOAKED && size >= (int)sizeof(int)) {
        *(int *)value = !IsWindowVisible(hwnd);
        return 0;
    }
    return E_INVALIDARG;
}
