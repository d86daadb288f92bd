using ZalviRel.Server.AspNetCore.Integrators;

namespace ZalviRel.Server.AspNetCore.Extensions;

/// <summary>
/// Options for the redirect-mode surface. The host application configures
/// the integrator list, the callback allow-list, and the secret used to
/// derive session ids.
/// </summary>
public sealed class RedirectSignOptions
{
    /// <summary>
    /// Secret used to derive the session ids (letters and digits). Must be at
    /// least 16 bytes of cryptographic randomness; the registration
    /// extension generates a fresh value when configuration leaves this
    /// null or too short.
    /// </summary>
    public byte[]? SessionIdSecret { get; set; }

    /// <summary>
    /// Optional HTTP client used to deliver callbacks. When null the
    /// session uses its own client.
    /// </summary>
    public HttpClient? CallbackHttpClient { get; set; }

    /// <summary>
    /// Public origin used to construct the <c>redirectUrl</c> returned from
    /// <c>POST /api/v1/sessions</c>.
    /// </summary>
    public string SessionBaseUrl { get; set; } = "https://sign.example";

    /// <summary>
    /// Default TTL when a session is created without an explicit
    /// <c>ttlMinutes</c> value.
    /// </summary>
    public int DefaultTtlMinutes { get; set; } = 15;

    /// <summary>
    /// Upper bound on per-session <c>ttlMinutes</c>.
    /// </summary>
    public int MaxTtlMinutes { get; set; } = 60;

    /// <summary>
    /// Caller-supplied allow-list enumerating integrator records. Each
    /// record carries the stable id, the public API key and the symmetric
    /// HMAC secret.
    /// </summary>
    public List<IntegratorRecord> Integrators { get; } = [];

    /// <summary>
    /// HTTPS hostnames accepted as <c>callbackUrl</c> targets at session
    /// creation.
    /// </summary>
    public IReadOnlyList<string> AllowedCallbackDomains { get; set; } = [];

    /// <summary>
    /// Per-integrator hourly rate limit applied to <c>POST /api/v1/sessions</c>.
    /// Default 120 creations/hour; values ≤ 0 are silently coerced to the
    /// default by <see cref="RedirectSignServiceCollectionExtensions.AddZalviRelRedirectSession"/>.
    /// </summary>
    public int RateLimitPerHour { get; set; } = 120;

    /// <summary>
    /// Per-IP hourly rate limit applied to the
    /// <c>GET /api/v1/sessions/{id}/result[/full]</c> endpoints. Higher
    /// than <see cref="RateLimitPerHour"/> to leave room for polling;
    /// values ≤ 0 are silently coerced to the 600/hour default by
    /// <see cref="RedirectSignServiceCollectionExtensions.AddZalviRelRedirectSession"/>.
    /// </summary>
    public int ResultRateLimitPerHour { get; set; } = 600;

    /// <summary>
    /// How many minutes a redirect session's stored result is retained.
    /// Default 30 minutes; negative values are coerced to the default by
    /// <see cref="RedirectSignServiceCollectionExtensions.AddZalviRelRedirectSession"/>.
    /// </summary>
    public int ResultRetentionMinutes { get; set; } = 30;
}
