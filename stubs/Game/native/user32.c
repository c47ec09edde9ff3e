// Stand-in for the desktop window manager (user32) that the smoke helper calls: the one game window
// that the engine opened for this process, with its extended style, position, z-order and focus.
#include <stdint.h>
#include <unistd.h>

typedef int (*window_callback)(void *handle, void *parameter);

#define GAME_WINDOW ((uintptr_t)0x10010)
#define HWND_BOTTOM ((uintptr_t)1)
#define SWP_NOSIZE 0x0001
#define SWP_NOMOVE 0x0002
#define SWP_NOACTIVATE 0x0010
#define GWL_EXSTYLE (-20)
#define WS_EX_NOACTIVATE 0x08000000

static const uint16_t window_class[] = u"UnityWndClass";
static int32_t ex_style, left, top, width = 800, height = 600, at_bottom;
static uintptr_t foreground = GAME_WINDOW;  // a newly opened window is in front

static int is_window(void *handle) { return (uintptr_t)handle == GAME_WINDOW; }

int EnumWindows(window_callback callback, void *parameter)
{
    callback((void *)GAME_WINDOW, parameter);
    return 1;
}

uint32_t GetWindowThreadProcessId(void *handle, uint32_t *process)
{
    uint32_t id = is_window(handle) ? (uint32_t)getpid() : 0;
    if (process) *process = id;
    return id;
}

int GetClassName(void *handle, uint16_t *name, int size)
{
    int n = 0;
    if (!is_window(handle) || size <= 0) return 0;
    while (window_class[n] && n < size - 1) { name[n] = window_class[n]; n++; }
    name[n] = 0;
    return n;
}

int32_t GetWindowLong(void *handle, int index)
{
    return is_window(handle) && index == GWL_EXSTYLE ? ex_style : 0;
}

int32_t SetWindowLong(void *handle, int index, int32_t value)
{
    int32_t previous = GetWindowLong(handle, index);
    if (is_window(handle) && index == GWL_EXSTYLE) ex_style = value;
    return previous;
}

int SetWindowPos(void *handle, void *after, int x, int y, int cx, int cy, uint32_t flags)
{
    if (!is_window(handle)) return 0;
    if (!(flags & SWP_NOMOVE)) { left = x; top = y; }
    if (!(flags & SWP_NOSIZE)) { width = cx; height = cy; }
    at_bottom = (uintptr_t)after == HWND_BOTTOM;
    // A window sent to the bottom of the order leaves the foreground; otherwise showing it
    // activates it unless the call or the window's style says not to.
    if (at_bottom) { if (foreground == GAME_WINDOW) foreground = 0; }
    else if (!(flags & SWP_NOACTIVATE) && !(ex_style & WS_EX_NOACTIVATE)) foreground = GAME_WINDOW;
    return 1;
}

void *GetForegroundWindow(void) { return (void *)foreground; }
