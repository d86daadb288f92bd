/*
 * Shows a window and tries to bring it to the front. The window is made topmost before it is
 * shown. Off Windows the flag is cleared at once. On Windows, the BringToFront result is logged
 * and the window stays topmost unless it reached the foreground.
 */
using Avalonia.Controls;

namespace ZalviRel.Desktop.Foreground;

internal static class WindowActivator
{
    public static void ShowAndFocus(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);

        window.Topmost = true;
        window.Show();
        window.Activate();

        if (!OperatingSystem.IsWindows())
        {
            window.Topmost = false;
            return;
        }

        ForegroundOutcome outcome = BringToFront(window);
        ZalviRel.Desktop.Diagnostics.DesktopLog.DialogForeground(outcome.ToString());
        if (outcome == ForegroundOutcome.Foregrounded)
        {
            window.Topmost = false;
        }
    }

    private static ForegroundOutcome BringToFront(Window window)
    {
        if (!OperatingSystem.IsWindows())
        {
            return ForegroundOutcome.NoWindow;
        }

        try
        {
            // A window without a native handle, or any failure, is reported as NoWindow, so the
            // caller leaves the window topmost.
            IntPtr hwnd = window.TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
            if (hwnd == IntPtr.Zero)
            {
                return ForegroundOutcome.NoWindow;
            }

            Win32ForegroundApi api = new();
            return new ForegroundForcer(api).Bring(hwnd);
        }
        catch (Exception ex)
        {
            ZalviRel.Desktop.Diagnostics.DesktopLog.Error("foreground bring failed", ex);
            return ForegroundOutcome.NoWindow;
        }
    }
}
