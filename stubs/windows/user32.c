/* Stand-in for the Windows user32.dll calls the plug-in makes (CoopWindow, Ui/WindowsClipboard), built
 * by the build as libuser32.dll.so, the name DllImport("user32.dll") finds on Linux. It holds one window of
 * this process (class UnityWndClass, shown, not minimized), which window is in the foreground (none at
 * first: another program's), and an in-memory clipboard. Nothing is drawn; calls store and return state. */
#include <stdint.h>
#include <string.h>
#include <stdlib.h>
#include <unistd.h>

typedef void *HWND;
typedef int BOOL;
typedef BOOL (*EnumProc)(HWND, intptr_t);

static char window;                 /* its address is the window's handle */
#define THE_WINDOW ((HWND)&window)
static int visible = 1, iconic = 0, topmost = 0;
static HWND foreground = 0;

static const char *class_name = "UnityWndClass";

BOOL EnumWindows(EnumProc cb, intptr_t lParam)
{
    cb(THE_WINDOW, lParam);
    return 1;
}

/* The window belongs to the process's main thread, whose id is the process id. */
uint32_t GetWindowThreadProcessId(HWND h, uint32_t *pid)
{
    if (h != THE_WINDOW) { if (pid) *pid = 0; return 0; }
    if (pid) *pid = (uint32_t)getpid();
    return (uint32_t)getpid();
}

/* The class name in UTF-16, cut to n - 1 characters; returns the characters written. */
int GetClassName(HWND h, uint16_t *s, int n)
{
    if (h != THE_WINDOW || s == 0 || n <= 0) return 0;
    int len = (int)strlen(class_name);
    if (len > n - 1) len = n - 1;
    for (int i = 0; i < len; i++) s[i] = (uint16_t)class_name[i];
    s[len] = 0;
    return len;
}

BOOL IsWindowVisible(HWND h) { return h == THE_WINDOW && visible; }

BOOL IsIconic(HWND h) { return h == THE_WINDOW && iconic; }

/* SW_HIDE 0, SW_SHOWMINIMIZED 2, SW_SHOW 5, SW_MINIMIZE 6, SW_RESTORE 9; returns whether it was shown. */
BOOL ShowWindow(HWND h, int cmd)
{
    if (h != THE_WINDOW) return 0;
    int was = visible;
    if (cmd == 0) visible = 0;
    else if (cmd == 2 || cmd == 6) { visible = 1; iconic = 1; }
    else if (cmd == 9) { visible = 1; iconic = 0; }
    else visible = 1;
    return was;
}

BOOL SetForegroundWindow(HWND h)
{
    if (h != THE_WINDOW) return 0;
    foreground = h;
    return 1;
}

HWND GetForegroundWindow(void) { return foreground; }

BOOL BringWindowToTop(HWND h) { return h == THE_WINDOW; }

/* Only the z-order is kept: HWND_TOPMOST (-1) and HWND_NOTOPMOST (-2). */
BOOL SetWindowPos(HWND h, HWND after, int x, int y, int cx, int cy, uint32_t flags)
{
    if (h != THE_WINDOW) return 0;
    if ((intptr_t)after == -1) topmost = 1;
    else if ((intptr_t)after == -2) topmost = 0;
    return 1;
}

BOOL AttachThreadInput(uint32_t attach, uint32_t to, BOOL on) { return attach != 0 && to != 0; }

/* ---- the clipboard: one memory block per format, owned once set ---- */

#define FORMATS 16
static struct { uint32_t format; void *mem; } clip[FORMATS];
static int clip_open;

BOOL OpenClipboard(HWND owner)
{
    if (clip_open) return 0;
    clip_open = 1;
    return 1;
}

BOOL CloseClipboard(void)
{
    if (!clip_open) return 0;
    clip_open = 0;
    return 1;
}

BOOL EmptyClipboard(void)
{
    if (!clip_open) return 0;
    for (int i = 0; i < FORMATS; i++) { free(clip[i].mem); clip[i].mem = 0; clip[i].format = 0; }
    return 1;
}

/* The memory comes from GlobalAlloc (libkernel32.dll.so, plain malloc underneath). */
void *SetClipboardData(uint32_t format, void *mem)
{
    if (!clip_open || format == 0) return 0;
    int slot = -1;
    for (int i = 0; i < FORMATS && slot < 0; i++) if (clip[i].format == format) slot = i;
    for (int i = 0; i < FORMATS && slot < 0; i++) if (clip[i].format == 0) slot = i;
    if (slot < 0) return 0;
    if (clip[slot].mem != mem) free(clip[slot].mem);
    clip[slot].format = format;
    clip[slot].mem = mem;
    return mem;
}

void *GetClipboardData(uint32_t format)
{
    if (!clip_open) return 0;
    for (int i = 0; i < FORMATS; i++) if (clip[i].format == format && format != 0) return clip[i].mem;
    return 0;
}
