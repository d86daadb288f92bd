/*
 * Defines the data shapes for a redirect-sign session: three immutable positional records and a
 * mutable entity that holds per-session state. The entity fixes its id, request, profile and
 * expiry at construction. Status, results and flags stay settable, and all of them start null or
 * false except Status.
 */
using System;
using System.Text.Json;

namespace ZalviRel.Server.RedirectSession;

/// <summary>
/// ReturnMode and Timestamped have defaults, so callers may leave them out.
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

/// <summary>
/// Record equality compares the byte arrays by reference, not by content.
/// </summary>
public sealed record RedirectSessionDesktopData(
    byte[] DataToSign,
    string Algorithm,
    string DocumentDisplayName,
    byte[]? SignerCertificateHint,
    string Origin);

/// <summary>
/// ContentType and FileExtension default to null here, although RedirectSessionInfo requires them.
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

/// <summary>
/// One redirect-sign session as <see cref="RedirectSessionStore"/> keeps it; changed under a lock on
/// the instance.
/// </summary>
internal sealed class RedirectSessionEntity(
    string sessionId,
    RedirectSessionRequest request,
    RedirectSignatureProfile profile,
    DateTimeOffset expiresAt)
{
    public string SessionId { get; } = sessionId;
    public RedirectSessionRequest Request { get; } = request;
    public RedirectSignatureProfile Profile { get; } = profile;
    /// <summary>
    /// Fixed at construction, unlike RetainUntil, which is set later.
    /// </summary>
    public DateTimeOffset ExpiresAt { get; } = expiresAt;
    /// <summary>
    /// Starts as Pending. The public setter means the lock is the only guard on changes.
    /// </summary>
    public RedirectSessionStatus Status { get; set; } = RedirectSessionStatus.Pending;

    /// <summary>Set when the session ends: completed results and final states are kept until then.</summary>
    public DateTimeOffset? RetainUntil { get; set; }
    public string? HashSessionId { get; set; }
    public RedirectSessionDesktopData? DesktopData { get; set; }
    public byte[]? SignerCertDer { get; set; }
    public byte[]? SignedContent { get; set; }
    public DateTimeOffset? CompletedAt { get; set; }
    public bool PostDeliveryConsumed { get; set; }
}
