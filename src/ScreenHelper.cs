/*
 * Places a WPF window on a chosen monitor, either borderless and maximized or as a centred,
 * resizable window sized as a fraction of that monitor's work area. Both paths first restore the
 * window to Normal and set its style. They then move the native window onto the target screen with
 * SetWindowPos, and only after that set Maximized if needed. That order makes maximizing act on
 * the screen the window now occupies. ScreenOf reports which monitor currently holds the window.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Forms = System.Windows.Forms;
namespace BrontoPDF;
/// <summary>
/// WPF window <-> screen plumbing. WPF Window.Maximized is unreliable on multimonitor;
/// moving via SetWindowPos first makes the screen override take hold.
/// </summary>
internal static class ScreenHelper
{
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowPos(
        nint hWnd, nint after, int x, int y, int cx, int cy, uint flags);
    private const uint SWP_NOZORDER = 0x0004;
    private const uint SWP_NOACTIVATE = 0x0010;
    private const uint SWP_FRAMECHANGED = 0x0020;
    private static void MoveTo(Window w, int x, int y, int cx, int cy)
    {
        // EnsureHandle creates the HWND if the window has not been shown yet, so these moves also
        // work before Show.
        nint h = new WindowInteropHelper(w).EnsureHandle();
        // Coordinates are device pixels, as Screen.WorkingArea reports them, not WPF DIPs;
        // FRAMECHANGED makes Windows recompute the frame after the WindowStyle change.
        SetWindowPos(h, 0, x, y, cx, cy, SWP_NOZORDER | SWP_NOACTIVATE | SWP_FRAMECHANGED);
        SetWindowPos(h, 0, x, y, cx, cy, SWP_NOZORDER | SWP_NOACTIVATE | SWP_FRAMECHANGED);
    }
    public static void MakeFullscreen(Window w, Forms.Screen s)
    {
        // Restoring first makes the Maximized assignment below a real state change and lets the
        // move apply to a restored window.
        w.WindowState = WindowState.Normal;
        w.WindowStyle = WindowStyle.None;
        w.ResizeMode = ResizeMode.NoResize;
        var area = s.WorkingArea;
        // This half-size centred rectangle only puts the window on screen s: a 1920x1040 work area
        // at the origin gives 480,260 with size 960x520, which the maximize then replaces.
        MoveTo(w, area.Left + area.Width / 4, area.Top + area.Height / 4,
               area.Width / 2, area.Height / 2);
        w.WindowState = WindowState.Maximized;
    }
    public static void MakeWindowed(Window w, Forms.Screen s, double fracW, double fracH, bool maximized)
    {
        w.WindowState = WindowState.Normal;
        w.WindowStyle = WindowStyle.SingleBorderWindow;
        w.ResizeMode = ResizeMode.CanResize;
        var area = s.WorkingArea; // WORK AREA, not bounds: the taskbar stays visible in windowed mode
        // Sizes truncate toward zero; fracW 0.8 on a 1920-pixel width gives 1536, centred at left
        // 192.
        int ww = (int)(area.Width * fracW), hh = (int)(area.Height * fracH);
        MoveTo(w, area.Left + (area.Width - ww) / 2, area.Top + (area.Height - hh) / 2, ww, hh);
        if (maximized) w.WindowState = WindowState.Maximized;
    }
    /// <summary>
    /// Screen.FromHandle picks the monitor holding the largest part of the window.
    /// </summary>
    public static Forms.Screen ScreenOf(Window w)
        => Forms.Screen.FromHandle(new WindowInteropHelper(w).EnsureHandle());
}
