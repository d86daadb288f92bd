using System.Text.Json;

namespace ZalviRel.Server.AspNetCore.Models;

/// <summary>
/// Response returned when the Web sign process polls a completed relay session.
/// </summary>
/// <param name="SessionId">Relay session identifier.</param>
/// <param name="Status">Current or terminal relay session status.</param>
/// <param name="SignedContentBase64">Signed response content encoded as Base64, when present.</param>
/// <param name="SignerCertificateBase64">Signer certificate encoded as Base64, when present.</param>
/// <param name="CompletedAt">Completion timestamp in ISO 8601 format, when known.</param>
/// <param name="Nonce">Nonce associated with the relay session.</param>
/// <param name="Metadata">Opaque relay metadata echoed to the web sign process.</param>
/// <param name="ContentType">Optional content type hint.</param>
/// <param name="FileExtension">Optional file extension hint.</param>
/// <param name="Timestamped">Whether the signed response is timestamped.</param>
public sealed record RedirectSignResultResponse(
    string SessionId,
    string Status,
    string? SignedContentBase64,
    string? SignerCertificateBase64,
    string? CompletedAt,
    string Nonce,
    JsonElement? Metadata,
    string? ContentType = null,
    string? FileExtension = null,
    bool Timestamped = false);
