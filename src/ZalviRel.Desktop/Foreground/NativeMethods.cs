/*
 * Win32 imports used to find the foreground window and its thread, attach thread input, raise and
 * activate a window, and flash it.
 */
using System.Runtime.InteropServices;

namespace ZalviRel.Desktop.Foreground;

/// <summary>user32/kernel32 declarations for <see cref="Win32ForegroundApi"/>.</summary>
internal static class NativeMethods
{
    /// <summary>
    /// Sequential layout keeps the fields in native order for FlashWindowEx; cbSize must hold the
    /// struct's size before the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct FLASHWINFO
    {
        public uint cbSize;
        public nint hwnd;
        public uint dwFlags;
        public uint uCount;
        public uint dwTimeout;
    }

    [DllImport("user32.dll")]
    internal static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    internal static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);

    [DllImport("user32.dll")]
    internal static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);

    [DllImport("user32.dll")]
    internal static extern bool BringWindowToTop(nint hWnd);

    [DllImport("user32.dll")]
    internal static extern bool SetForegroundWindow(nint hWnd);

    /// <summary>
    /// Passed by reference, so the native side reads the caller's struct directly.
    /// </summary>
    [DllImport("user32.dll")]
    internal static extern bool FlashWindowEx(ref FLASHWINFO pwfi);

    [DllImport("kernel32.dll")]
    internal static extern uint GetCurrentThreadId();
}
