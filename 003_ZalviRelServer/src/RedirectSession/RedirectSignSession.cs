using System.Security.Cryptography.X509Certificates;
using ZalviRel.Server.Abstractions;

namespace ZalviRel.Server.RedirectSession;

/// <summary>
/// Redirect-sign session engine over the hash-only engine. Its members follow in the redirect-session
/// work; until then every call reports that the flow is not available.
/// </summary>
public sealed class RedirectSignSession : IRedirectSignSession
{
    private readonly IHashOnlySignSession _signSession;

    public RedirectSignSession(IHashOnlySignSession signSession, RedirectSignSessionOptions options, byte[] sessionIdSecret, HttpClient? callbackHttpClient)
    {
        _signSession = signSession;
    }

    public bool LongTermAvailable => _signSession.LongTermAvailable;

    private static NotSupportedException NotAvailable() => new("Redirect-sign sessions are not available yet.");

    public Task<RedirectSessionCreateResult> CreateSessionAsync(RedirectSessionRequest request, CancellationToken cancellationToken = default) => throw NotAvailable();
    public Task<RedirectSessionDesktopData> PrepareForDesktopAsync(string sessionId, X509Certificate2 signerCertificate, CancellationToken cancellationToken = default) => throw NotAvailable();
    public Task<RedirectSessionDesktopData> GetDataForDesktopAsync(string sessionId, CancellationToken cancellationToken = default) => throw NotAvailable();
    public Task<byte[]> CompleteAsync(string sessionId, byte[] rawSignature, CancellationToken cancellationToken = default) => throw NotAvailable();
    public Task<byte[]> CompleteAsync(string sessionId, byte[] rawSignature, X509Certificate2 signerCertificate, CancellationToken cancellationToken = default) => throw NotAvailable();
    public Task CancelAsync(string sessionId, string? reason = null, CancellationToken cancellationToken = default) => throw NotAvailable();
    public Task<RedirectSessionStatus?> GetStatusAsync(string sessionId, CancellationToken cancellationToken = default) => throw NotAvailable();
    public Task<RedirectSessionInfo?> GetSessionInfoAsync(string sessionId, CancellationToken cancellationToken = default) => throw NotAvailable();
    public Task<RedirectSessionResult?> GetResultAsync(string sessionId, CancellationToken cancellationToken = default) => throw NotAvailable();
    public Task<RedirectPostDeliveryResult?> GetPostDeliveryAsync(string sessionId, bool consume, CancellationToken cancellationToken = default) => throw NotAvailable();
}
