using System;
using System.Text.Json;

namespace ZalviRel.Server.RedirectSession;

/// <summary>
/// Omitting the last two arguments gives redirect return mode and no timestamp.
/// </summary>
public sealed record RedirectSessionInfo(
    string SessionId,
    RedirectSessionStatus Status,
    string DocumentDisplayName,
    string Origin,
    DateTimeOffset ExpiresAt,
    string? SuccessRedirectUrl,
    string? CancelRedirectUrl,
    string ContentType,
    string FileExtension,
    RedirectReturnMode ReturnMode = RedirectReturnMode.Redirect,
    bool Timestamped = false);

public sealed record RedirectSessionDesktopData(
    byte[] DataToSign,
    string Algorithm,
    string DocumentDisplayName,
    byte[]? SignerCertificateHint,
    string Origin);

/// <summary>
/// Equality compares the byte arrays by reference, not content; ContentType and FileExtension
/// default to null here, though RedirectSessionInfo requires them.
/// </summary>
public sealed record RedirectSessionResult(
    string SessionId,
    RedirectSessionStatus Status,
    string IntegratorId,
    byte[] SignedContentCms,
    byte[]? SignerCertDer,
    string? Nonce,
    JsonElement? Metadata,
    DateTimeOffset? CompletedAt,
    string? ContentType = null,
    string? FileExtension = null,
    bool Timestamped = false);
