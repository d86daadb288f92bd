using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using ZalviRel.Cades;

namespace ZalviRel.Server.RedirectSession;

/// <summary>
/// Request to create a signing session where the app redirects an end-user to the web for CAdES (browser-mediated).
/// </summary>
public sealed record RedirectSessionRequest(
    byte[] DocumentBytes,
    string? CallbackUrl,
    string SuccessRedirectUrl,
    string Nonce,
    X509Certificate2? SignerCertificateHint = null,
    CadesSignerOptions? Options = null,
    string? SignatureProfile = null,
    string? DocumentDisplayName = null,
    int TtlMinutes = 15,
    string? CancelRedirectUrl = null,
    string? IntegratorId = null,
    byte[]? CallbackHmacSecret = null,
    JsonElement? Metadata = null,
    RedirectReturnMode ReturnMode = RedirectReturnMode.Redirect,
    IntegratorTimestampConfig? Timestamp = null);

/// <summary>
/// Result of <see cref="IRedirectSignSession.CreateSessionAsync"/>.
/// </summary>
public sealed record RedirectSessionCreateResult(
    string SessionId,
    string RedirectUrl,
    DateTimeOffset ExpiresAt);

/// <summary>
/// Return mode for a redirect-mode signing session.
/// </summary>
public enum RedirectReturnMode
{
    /// <summary>Navigate to the callback URL with the result as a query parameter.</summary>
    Redirect,
    /// <summary>POST a result form to the callback URL.</summary>
    Post,
}
