/*
 * Removes any custom region from a window, once when applied and again after every resize.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Launcher.UI.Services;

/// <summary>
/// Windows 10 fallback for rounded launcher windows.
/// Windows 11 already draws native rounded corners for a rectangular transparent window.
/// </summary>
public static class WindowCornerHelper
{
    [DllImport("user32.dll", SetLastError = true)]
    private static extern int SetWindowRgn(IntPtr hWnd, IntPtr hRgn, bool bRedraw);

    /// <summary>
    /// Needs an existing window handle; called before the handle exists, it does nothing and
    /// attaches no resize handler.
    /// </summary>
    public static void Apply(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);

        var handle = new WindowInteropHelper(window).Handle;
        if (handle == IntPtr.Zero)
            return;

        ClearCustomRegion(handle);
        window.SizeChanged += (_, _) => ClearCustomRegion(handle);
    }

    private static void ClearCustomRegion(IntPtr handle)
    {
        // A null region handle removes the window region; failures are ignored.
        try { SetWindowRgn(handle, IntPtr.Zero, true); }
        catch { }
    }
}
