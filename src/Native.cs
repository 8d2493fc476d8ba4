using System.Runtime.InteropServices;

namespace HowsMyDay.Desktop;

/// <summary>The user32 and gdi32 calls of the shell, declared as Windows declares them.</summary>
internal static class Native
{
    public const uint MOD_ALT = 1, MOD_CONTROL = 2;

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);
    [DllImport("user32.dll")]
    public static extern bool UnregisterHotKey(IntPtr hWnd, int id);
    [DllImport("gdi32.dll")]
    public static extern IntPtr CreateRoundRectRgn(int x1, int y1, int x2, int y2, int cx, int cy);
    [DllImport("user32.dll")]
    public static extern bool ReleaseCapture();
    [DllImport("user32.dll")]
    public static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);
    [DllImport("user32.dll")]
    public static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")]
    public static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")]
    public static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")]
    private static extern IntPtr GetDesktopWindow();
    [DllImport("user32.dll")]
    private static extern IntPtr GetShellWindow();
    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr hWnd, out Rect rect);
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

    /// <summary>The Region of a GDI region, which is then deleted: Region.FromHrgn copies it and
    /// leaves the handle to its caller.</summary>
    public static Region ToRegion(IntPtr hrgn)
    {
        var region = Region.FromHrgn(hrgn);
        region.ReleaseHrgn(hrgn);
        return region;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect { public int Left, Top, Right, Bottom; }

    /// <summary>True when another program's window is in front and covers its whole monitor,
    /// such as a game or a full-screen video. <paramref name="ignore"/>, the desktop and the
    /// shell do not count.</summary>
    public static bool FullScreenAppActive(IntPtr ignore)
    {
        var w = GetForegroundWindow();
        if (w == IntPtr.Zero || w == ignore || w == GetDesktopWindow() || w == GetShellWindow()) return false;
        GetWindowThreadProcessId(w, out var pid);
        if (pid == (uint)System.Diagnostics.Process.GetCurrentProcess().Id || !GetWindowRect(w, out var r)) return false;
        var s = Screen.FromHandle(w).Bounds;
        return r.Left <= s.Left && r.Top <= s.Top && r.Right >= s.Right && r.Bottom >= s.Bottom;
    }
}
