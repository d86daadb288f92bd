/*
 * Forwards each foreground-window operation to a Win32 call, guarding zero handles in the thread
 * lookup and foreground check, and builds a flash request.
 */
using System.Runtime.InteropServices;

namespace ZalviRel.Desktop.Foreground;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class Win32ForegroundApi : IForegroundApi
{
    public nint GetForegroundWindow() => NativeMethods.GetForegroundWindow();
    /// <summary>
    /// A zero handle returns 0 without calling the native lookup; the owning process id is
    /// discarded.
    /// </summary>
    public uint GetWindowThread(nint hwnd) => hwnd == nint.Zero ? 0 : NativeMethods.GetWindowThreadProcessId(hwnd, out _);
    public uint GetCurrentThreadId() => NativeMethods.GetCurrentThreadId();
    public bool AttachThreadInput(uint from, uint to, bool attach) => NativeMethods.AttachThreadInput(from, to, attach);
    public void BringWindowToTop(nint hwnd) => NativeMethods.BringWindowToTop(hwnd);
    public void SetForegroundWindow(nint hwnd) => NativeMethods.SetForegroundWindow(hwnd);
    /// <summary>
    /// A zero handle is never reported as foreground, even when no window currently has focus.
    /// </summary>
    public bool IsForeground(nint hwnd) => hwnd != nint.Zero && NativeMethods.GetForegroundWindow() == hwnd;

    public void Flash(nint hwnd)
    {
        // The size field must equal the marshalled struct size; a zero timeout uses the default
        // blink rate.
        var fi = new NativeMethods.FLASHWINFO
        {
            cbSize = (uint)Marshal.SizeOf<NativeMethods.FLASHWINFO>(),
            hwnd = hwnd,
            dwFlags = 0x0000000F, // CAPTION | TRAY | TIMERNOFG (until foreground)
            uCount = uint.MaxValue,
            dwTimeout = 0
        };
        NativeMethods.FlashWindowEx(ref fi);
    }
}
