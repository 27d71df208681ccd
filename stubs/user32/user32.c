// Stand-in for the eight Windows user32.dll functions that src/VrViewInput.cs imports, over a
// state the host or a test sets through the Stub* setters. No other Windows behaviour.
#include <stdint.h>
#include <string.h>

typedef struct { int32_t x, y; } POINT;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { void *hwnd; uint32_t pid; RECT window, client; } Window; // client: in screen coordinates

#define MAX_WINDOWS 16
static Window windows[MAX_WINDOWS];
static int window_count;
static void *foreground;
static uint8_t keys[256];
static POINT cursor;

static Window *find(void *hwnd)
{
    for (int i = 0; i < window_count; i++)
        if (hwnd && windows[i].hwnd == hwnd) return &windows[i];
    return 0;
}

// --- setters for the host and tests ---

// Adds or replaces a window: its owning process, its frame and its client area, both in screen coordinates.
void StubSetWindow(void *hwnd, uint32_t pid, int32_t left, int32_t top, int32_t right, int32_t bottom,
                   int32_t clientLeft, int32_t clientTop, int32_t clientRight, int32_t clientBottom)
{
    Window *w = find(hwnd);
    if (!w && window_count < MAX_WINDOWS) w = &windows[window_count++];
    if (!w) return;
    *w = (Window){ hwnd, pid, { left, top, right, bottom }, { clientLeft, clientTop, clientRight, clientBottom } };
}

void StubSetForegroundWindow(void *hwnd) { foreground = hwnd; }

void StubSetKey(int32_t virtualKey, int32_t down) { keys[virtualKey & 0xFF] = down != 0; }

// Forgets every window and key, and puts the cursor at (0,0).
void StubReset(void)
{
    window_count = 0; foreground = 0; cursor = (POINT){ 0, 0 };
    memset(keys, 0, sizeof keys);
}

// --- user32 ---

void *GetForegroundWindow(void) { return foreground; }

// On Linux a process's main thread id is its process id, so the window's "thread" is its process.
uint32_t GetWindowThreadProcessId(void *hwnd, uint32_t *pid)
{
    Window *w = find(hwnd);
    if (pid) *pid = w ? w->pid : 0;
    return w ? w->pid : 0;
}

int16_t GetAsyncKeyState(int32_t virtualKey)
{
    return (virtualKey < 0 || virtualKey > 255 || !keys[virtualKey]) ? 0 : (int16_t)0x8000;
}

int32_t GetCursorPos(POINT *point)
{
    if (!point) return 0;
    *point = cursor;
    return 1;
}

int32_t SetCursorPos(int32_t x, int32_t y)
{
    cursor = (POINT){ x, y };
    return 1;
}

int32_t GetWindowRect(void *hwnd, RECT *rect)
{
    Window *w = find(hwnd);
    if (!w || !rect) return 0;
    *rect = w->window;
    return 1;
}

int32_t GetClientRect(void *hwnd, RECT *rect)
{
    Window *w = find(hwnd);
    if (!w || !rect) return 0;
    *rect = (RECT){ 0, 0, w->client.right - w->client.left, w->client.bottom - w->client.top };
    return 1;
}

int32_t ScreenToClient(void *hwnd, POINT *point)
{
    Window *w = find(hwnd);
    if (!w || !point) return 0;
    point->x -= w->client.left;
    point->y -= w->client.top;
    return 1;
}
