/*
 * Stand-in for Windows' user32.dll on Linux, built to user32.dll.so beside the host's and the tests' output so that
 * [DllImport("user32.dll")] resolves (stubs/Dalamud/Dalamud.csproj builds it with cc). One game window, handle 1 (the
 * framework stand-in's UiBuilder.WindowHandlePtr), owned by this process, in the foreground unless another handle
 * was brought there, at a fixed place on the X display (no place without one). The last input is "now" until the host sets how long the user
 * has been idle (StandInSetIdleMilliseconds).
 */
#include <stdint.h>
#include <stdlib.h>
#include <time.h>
#include <unistd.h>

typedef struct { uint32_t cbSize; uint32_t dwTime; } LASTINPUTINFO;
typedef struct { int32_t left, top, right, bottom; } RECT;

static intptr_t foreground = 1;
static int idle_set = 0;
static uint32_t last_input_tick = 0;
static const RECT window_rect = { 0, 0, 1280, 720 };

/* Milliseconds on the clock .NET's Environment.TickCount reads. */
static uint32_t tick_count(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC_COARSE, &ts);
    return (uint32_t)((uint64_t)ts.tv_sec * 1000u + (uint64_t)ts.tv_nsec / 1000000u);
}

intptr_t GetForegroundWindow(void) { return foreground; }

int SetForegroundWindow(intptr_t window)
{
    if (window == 0)
        return 0;
    foreground = window;
    return 1;
}

int BringWindowToTop(intptr_t window) { return window != 0; }

int ShowWindow(intptr_t window, int command) { (void)command; return window != 0; }

int IsIconic(intptr_t window) { (void)window; return 0; }

uint32_t GetWindowThreadProcessId(intptr_t window, uint32_t *process_id)
{
    uint32_t pid = window != 0 ? (uint32_t)getpid() : 0;
    if (process_id)
        *process_id = pid;
    return pid;
}

/* The window has a place on a screen only when there is one (an X display, e.g. Xvfb). */
int GetWindowRect(intptr_t window, RECT *rect)
{
    if (window == 0 || rect == 0 || getenv("DISPLAY") == 0)
        return 0;
    *rect = window_rect;
    return 1;
}

int GetLastInputInfo(LASTINPUTINFO *info)
{
    if (info == 0)
        return 0;
    info->dwTime = idle_set ? last_input_tick : tick_count();
    return 1;
}

/* The host's handle: the user last touched keyboard or mouse this many milliseconds ago. */
void StandInSetIdleMilliseconds(uint32_t milliseconds)
{
    idle_set = 1;
    last_input_tick = tick_count() - milliseconds;
}
