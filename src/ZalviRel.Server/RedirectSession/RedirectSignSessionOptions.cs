namespace ZalviRel.Server.RedirectSession;

/// <summary>
/// Options for redirect-mode sessions; the TTL and retention values are in minutes and the callback
/// list decides which hosts may receive results.
/// </summary>
public sealed class RedirectSignSessionOptions
{
    /// <summary>
    /// Base URL prefix for session-scoped URLs returned to callers.
    /// Session URLs are generated as SessionBaseUrl + "/session/" + sessionId + "/...".
    /// Set via configuration; SignServer must not infer this from the incoming request.
    /// </summary>
    public string SessionBaseUrl { get; set; } = "https://sign.example";

    /// <summary>Default TTL if not specified by the caller.</summary>
    public int DefaultTtlMinutes { get; set; } = 15;

    /// <summary>Hard cap for caller-provided TTL.</summary>
    public int MaxTtlMinutes { get; set; } = 60;

    /// <summary>How long completed session results are retained before expiry.</summary>
    public int ResultRetentionMinutes { get; set; } = 30;

    /// <summary>
    /// If non-empty, only callback hosts in this list are permitted.
    /// If empty, all callback hosts are permitted.
    /// </summary>
    public IReadOnlyList<string> AllowedCallbackDomains { get; set; } = [];
}
