using ZalviRel.Server.AspNetCore.Certificates;

namespace ZalviRel.Server.AspNetCore.RateLimiting;

/// <summary>
/// Sliding-window process-wide rate limiter for the redirect endpoint
/// (<c>POST /api/v1/sessions/redirect</c>). Reuses the same implementation as
/// <see cref="DemoSignRateLimiter"/>; defined as a distinct type for DI
/// registration and <c>Retry-After</c> header attribution.
/// </summary>
public sealed class RedirectSignRateLimiter
{
    /// <summary>
    /// All limiting state lives in this inner instance; this type only gives the redirect endpoint
    /// a separate counter and a distinct DI service.
    /// </summary>
    private readonly DemoSignRateLimiter _inner;

    /// <summary>
    /// Creates a redirect limiter allowing at most <paramref name="maxPerHour"/>
    /// <c>TryAcquire</c> calls per process hour.
    /// </summary>
    public RedirectSignRateLimiter(int maxPerHour)
    {
        // The cap is passed straight through, so any range check on it is the inner limiter's; two
        // wrappers never share a window.
        _inner = new DemoSignRateLimiter(maxPerHour);
    }

    /// <summary>The configured per-hour cap. Always positive.</summary>
    public int MaxPerHour => _inner.MaxPerHour;

    /// <summary>
    /// Sliding-window gate. Returns <c>true</c> if the caller is under the cap
    /// and pre-charges one attempt; <c>false</c> if at the cap, reporting the
    /// retry delay.
    /// </summary>
    public bool TryAcquire(string key, out TimeSpan retryAfter)
        => _inner.TryAcquire(key, out retryAfter);
}
