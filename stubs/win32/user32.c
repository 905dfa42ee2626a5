/* Stand-in for Windows' user32.dll (not the real one): a small table of window states (iconic, shown state, foreground window). */
#include <stdint.h>

#define SW_HIDE 0
#define SW_SHOWMINIMIZED 2
#define SW_MINIMIZE 6
#define SW_SHOWMINNOACTIVE 7
#define SW_FORCEMINIMIZE 11
#define MAX_WINDOWS 64

static struct { void *hwnd; int show; } windows[MAX_WINDOWS];
static void *foreground;

static int find(void *hwnd)
{
    int free = -1;
    for (int i = 0; i < MAX_WINDOWS; i++)
    {
        if (windows[i].hwnd == hwnd)
            return i;
        if (!windows[i].hwnd && free < 0)
            free = i;
    }
    if (free >= 0)
    {
        windows[free].hwnd = hwnd;
        windows[free].show = 1; /* a window that is asked about is taken to exist, shown normally */
    }
    return free;
}

static int iconic(int show)
{
    return show == SW_SHOWMINIMIZED || show == SW_MINIMIZE || show == SW_SHOWMINNOACTIVE || show == SW_FORCEMINIMIZE;
}

int IsIconic(void *hwnd)
{
    int i = hwnd ? find(hwnd) : -1;
    return i >= 0 && iconic(windows[i].show);
}

int ShowWindowAsync(void *hwnd, int cmdShow)
{
    int i = hwnd ? find(hwnd) : -1;
    if (i < 0)
        return 0;
    int wasVisible = windows[i].show != SW_HIDE;
    windows[i].show = cmdShow;
    return wasVisible;
}

int SetForegroundWindow(void *hwnd)
{
    if (!hwnd || find(hwnd) < 0)
        return 0;
    foreground = hwnd;
    return 1;
}
