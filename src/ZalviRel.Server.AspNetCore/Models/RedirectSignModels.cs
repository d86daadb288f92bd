using System.Text.Json;

namespace ZalviRel.Server.AspNetCore.Models
{
    /// <summary>
    /// Request body for creating a redirect signing session.
    /// </summary>
    public sealed record RedirectSignCreateRequest(
        string DocumentBase64,
        string SuccessRedirectUrl,
        string Nonce,
        string? CallbackUrl = null,
        string? DocumentName = null,
        string? SignatureProfile = null,
        string? DigestAlgorithm = null,
        string? CancelRedirectUrl = null,
        int? TtlMinutes = null,
        JsonElement? Metadata = null,
        string? ReturnMode = null);

    /// <summary>
    /// Response from creating a redirect signing session.
    /// </summary>
    public sealed record RedirectSignCreateResponse(
        string SessionId,
        string RedirectUrl,
        string ExpiresAt,
        string Status,
        bool Timestamped = false);

    /// <summary>
    /// Response from querying session status / claiming a session.
    /// </summary>
    public sealed record RedirectSignStatusResponse(
        string SessionId,
        string Status,
        string DocumentName,
        string Origin,
        string ExpiresAt,
        string? SuccessRedirectUrl = null,
        string? CancelRedirectUrl = null,
        string? ReturnMode = null,
        bool Timestamped = false);
}
