/* Stand-in for the user32 and gdi32 calls of src/Native.cs, for Mono on Linux (see README).
 * Nothing here reaches a window system: a hot key is accepted but never fires, there is no
 * foreground window, capture, message and foreground calls are accepted, SetWindowPos reports
 * that it cannot place a window, and CreateRoundRectRgn returns a libgdiplus region, which is what
 * Mono's Region.FromHrgn takes an HRGN to be. */
#include <stdint.h>

typedef void *GpPath;
typedef void *GpRegion;
int GdipCreatePath(int fillMode, GpPath *path);
int GdipAddPathArc(GpPath path, float x, float y, float w, float h, float start, float sweep);
int GdipClosePathFigure(GpPath path);
int GdipCreateRegionPath(GpPath path, GpRegion *region);
int GdipDeletePath(GpPath path);

typedef struct { int32_t left, top, right, bottom; } RECT;

int RegisterHotKey(void *hwnd, int id, unsigned mods, unsigned vk) { return 1; }
int UnregisterHotKey(void *hwnd, int id) { return 1; }
int ReleaseCapture(void) { return 1; }
intptr_t SendMessage(void *hwnd, int msg, int wparam, int lparam) { return 0; }
void *GetForegroundWindow(void) { return 0; }
int SetForegroundWindow(void *hwnd) { return 1; }
void *GetDesktopWindow(void) { return 0; }
void *GetShellWindow(void) { return 0; }
int GetWindowRect(void *hwnd, RECT *r) { return 0; }
unsigned GetWindowThreadProcessId(void *hwnd, unsigned *pid) { if (pid) *pid = 0; return 0; }
int SetWindowPos(void *hwnd, void *after, int x, int y, int cx, int cy, unsigned flags) { return 0; }

/* The rectangle leaves out its right and bottom edge, as Windows' does; w and h are the
 * corner ellipse's size. */
void *CreateRoundRectRgn(int x1, int y1, int x2, int y2, int w, int h)
{
    GpPath path = 0;
    GpRegion region = 0;
    float l = x1, t = y1, r = x2 - 1, b = y2 - 1;
    if (w > r - l) w = r - l;
    if (h > b - t) h = b - t;
    if (GdipCreatePath(0, &path) != 0) return 0;
    GdipAddPathArc(path, l, t, w, h, 180, 90);
    GdipAddPathArc(path, r - w, t, w, h, 270, 90);
    GdipAddPathArc(path, r - w, b - h, w, h, 0, 90);
    GdipAddPathArc(path, l, b - h, w, h, 90, 90);
    GdipClosePathFigure(path);
    GdipCreateRegionPath(path, &region);
    GdipDeletePath(path);
    return region;
}
