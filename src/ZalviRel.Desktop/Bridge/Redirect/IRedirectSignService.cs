using ZalviRel.Desktop.Services;

namespace ZalviRel.Desktop.Bridge.Redirect;

/// <summary>Runs one redirect-sign session, from a deep link or from the bridge.</summary>
public interface IRedirectSignService
{
    /// <summary>Against the configured server.</summary>
    Task<RedirectResult> RunFromDeepLinkAsync(string sessionId, CancellationToken ct = default);

    /// <summary>Against <paramref name="serverBaseUrl"/>, or the configured server when blank.</summary>
    Task<RedirectResult> RunFromLocalhostAsync(string sessionId, string? serverBaseUrl, CancellationToken ct = default);
}

/// <summary>The server and user side of a redirect sign: session info, then the signing itself.</summary>
public interface IRedirectSignEngine
{
    Task<RedirectSessionInfoResult> FetchInfoAsync(string serverBaseUrl, string sessionId, CancellationToken ct);

    Task<RedirectResult> SignAsync(string serverBaseUrl, string sessionId, RedirectSessionInfoResult info, CancellationToken ct);
}
