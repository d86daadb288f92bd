/*
 * Tries to make a given window the foreground window and reports one of three outcomes: no window,
 * foregrounded, or only flashed. Every native call goes through the injected IForegroundApi, and
 * Bring runs its steps in a fixed sequence: attach input, raise and activate, detach, check, then
 * flash as the fallback.
 */
namespace ZalviRel.Desktop.Foreground;

/// <summary>
/// Windows'un "foreground lock" kuralına karşı pencereyi öne zorlar.
///
/// Windows yeni etkileşim başlatan sinyal almadan odağı çalan sürecin açılışını
/// arka plana atar. Bu yüzden: hedef pencereyle geçici birleşik iş parçacığı
/// (<c>AttachThreadInput</c>) + <c>SetForegroundWindow</c>; bu da yetmezse
/// <c>FlashWindowEx</c> ile görev çubuğu vurgusu.
/// </summary>
internal sealed class ForegroundForcer
{
    private readonly IForegroundApi _api;

    public ForegroundForcer(IForegroundApi api) => _api = api;

    /// <summary>Pencereyi öne alır; olmazsa görev çubuğunda vurgular.</summary>
    public ForegroundOutcome Bring(nint hwnd)
    {
        if (hwnd == 0)
            return ForegroundOutcome.NoWindow;

        var foreground = _api.GetForegroundWindow();
        var windowThread = _api.GetWindowThread(foreground);
        var current = _api.GetCurrentThreadId();
        var attached = false;
        // Input is attached only when a different, nonzero thread owns the current foreground
        // window. The finally block undoes a successful attachment even if raising the window
        // throws.
        if (foreground != hwnd && windowThread != 0 && windowThread != current)
            attached = _api.AttachThreadInput(windowThread, current, true);

        try
        {
            _api.BringWindowToTop(hwnd);
            _api.SetForegroundWindow(hwnd);
        }
        finally
        {
            if (attached)
                _api.AttachThreadInput(windowThread, current, false);
        }

        if (_api.IsForeground(hwnd))
            return ForegroundOutcome.Foregrounded;

        _api.Flash(hwnd);
        return ForegroundOutcome.Flashed;
    }
}
