namespace ZalviRel.Desktop.Foreground;

/// <summary>The window calls <see cref="ForegroundForcer"/> makes; Win32 on Windows.</summary>
internal interface IForegroundApi
{
    nint GetForegroundWindow();
    uint GetWindowThread(nint hwnd);
    uint GetCurrentThreadId();
    bool AttachThreadInput(uint from, uint to, bool attach);
    void BringWindowToTop(nint hwnd);
    void SetForegroundWindow(nint hwnd);
    bool IsForeground(nint hwnd);
    void Flash(nint hwnd);
}

/// <summary>How bringing a dialog to the front ended.</summary>
internal enum ForegroundOutcome
{
    NoWindow,
    Foregrounded,
    Flashed,
}
