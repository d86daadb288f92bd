/*
 * Declares the asynchronous operations on a redirect signing session, each addressed by a string
 * session id. A caller creates a session, obtains data for a desktop signer either by supplying a
 * signer certificate or by fetching it, finishes with a raw signature, and can cancel or query
 * status, info, result and post delivery.
 */
using System.Security.Cryptography.X509Certificates;

namespace ZalviRel.Server.RedirectSession;

public interface IRedirectSignSession
{
    Task<RedirectSessionCreateResult> CreateSessionAsync(RedirectSessionRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the signer certificate up front, unlike GetDataForDesktopAsync, which takes only the
    /// session id.
    /// </summary>
    Task<RedirectSessionDesktopData> PrepareForDesktopAsync(
        string sessionId, X509Certificate2 signerCertificate,
        CancellationToken cancellationToken = default);

    Task<RedirectSessionDesktopData> GetDataForDesktopAsync(string sessionId, CancellationToken cancellationToken = default);

    Task<byte[]> CompleteAsync(string sessionId, byte[] rawSignature, CancellationToken cancellationToken = default);

    /// <summary>
    /// Overload of CompleteAsync that also receives the signer certificate along with the raw
    /// signature.
    /// </summary>
    Task<byte[]> CompleteAsync(string sessionId, byte[] rawSignature, X509Certificate2 signerCertificate,
        CancellationToken cancellationToken = default);

    Task CancelAsync(string sessionId, string? reason = null, CancellationToken cancellationToken = default);

    Task<RedirectSessionStatus?> GetStatusAsync(string sessionId, CancellationToken cancellationToken = default);

    Task<RedirectSessionInfo?> GetSessionInfoAsync(string sessionId, CancellationToken cancellationToken = default);

    Task<RedirectSessionResult?> GetResultAsync(string sessionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Nullable result, like the other query methods here.
    /// </summary>
    Task<RedirectPostDeliveryResult?> GetPostDeliveryAsync(
        string sessionId,
        bool consume,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Default interface member that returns true unless an implementing type supplies its own
    /// value.
    /// </summary>
    bool LongTermAvailable => true;
}
