using ZalviRel.Server.AspNetCore.Certificates;

namespace ZalviRel.Server.AspNetCore.RateLimiting;

/// <summary>
/// Sliding-window process-wide rate limiter for the redirect finalize endpoint
/// (<c>POST /api/v1/sessions/redirect/{sessionId}/result</c>). Reuses the same
/// implementation as <see cref="DemoSignRateLimiter"/>; defined as a distinct
/// type for DI registration and <c>Retry-After</c> header attribution.
/// </summary>
public sealed class RedirectSignResultRateLimiter
{
    /// <summary>
    /// A separate inner instance, so finalize calls never consume the budget of the redirect start
    /// endpoint.
    /// </summary>
    private readonly DemoSignRateLimiter _inner;

    /// <summary>
    /// Creates a redirect-result limiter allowing at most <paramref name="maxPerHour"/>
    /// <c>TryAcquire</c> calls per process hour.
    /// </summary>
    public RedirectSignResultRateLimiter(int maxPerHour)
    {
        // Built independently of the redirect limiter; exhausting one cap leaves the other
        // endpoint open.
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
