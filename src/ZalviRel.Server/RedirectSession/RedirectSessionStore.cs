using System.Collections.Concurrent;
using System.Text.Json;

namespace ZalviRel.Server.RedirectSession;

/// <summary>
/// Lifecycle states for a redirect-mode signing session. Completed, Failed and Cancelled are the
/// final outcomes reported back to the integrator.
/// </summary>
public enum RedirectSessionStatus
{
    /// <summary>Session created; hash not yet computed.</summary>
    Pending,
    /// <summary>Hash computed; waiting for the device signature.</summary>
    AwaitingSignature,
    /// <summary>Signing in progress.</summary>
    Signing,
    /// <summary>Device signature received and completion payload ready.</summary>
    Completed,
    /// <summary>TTL elapsed before signature was received.</summary>
    Expired,
    /// <summary>Cancelled.</summary>
    Cancelled,
    Failed,
}

/// <summary>
/// Raised when a redirect-sign session cannot be found, has expired, or was already completed.
/// </summary>
public sealed class RedirectSessionNotFoundException : InvalidOperationException
{
    /// <summary>
    /// One exception covers missing, expired and already-completed sessions. Only the id is kept,
    /// so callers cannot tell which case applied.
    /// </summary>
    public string SessionId { get; }

    public RedirectSessionNotFoundException(string sessionId)
        : base($"Redirect-sign session '{sessionId}' not found, expired, or already completed.")
    {
        SessionId = sessionId;
    }
}

/// <summary>
/// Raised when a requested session id conflicts with an existing session.
/// </summary>
public sealed class RedirectSessionConflictException : InvalidOperationException
{
    public string SessionId { get; }

    /// <summary>
    /// Unlike the not-found exception, the message comes from the caller rather than being built
    /// from the id.
    /// </summary>
    public RedirectSessionConflictException(string sessionId, string message) : base(message)
    {
        SessionId = sessionId;
    }
}

/// <summary>
/// The result reported back for a finished redirect-sign session.
/// </summary>
public sealed record RedirectSessionCallback(
    string SessionId,
    RedirectSessionStatus Status,
    string Nonce,
    JsonElement? Metadata,
    string? SignedContentBase64,
    string? SignerCertificateBase64,
    DateTimeOffset CompletedAt,
    string? ErrorReason = null);

/// <summary>
/// In-memory store of the redirect-sign sessions by id. A session ends as Expired once its TTL is
/// up; an ended session is dropped once its retention is over.
/// </summary>
internal sealed class RedirectSessionStore
{
    private readonly ConcurrentDictionary<string, RedirectSessionEntity> _sessions = new(StringComparer.Ordinal);

    public void Add(RedirectSessionEntity entity)
    {
        if (!_sessions.TryAdd(entity.SessionId, entity))
        {
            throw new RedirectSessionConflictException(entity.SessionId, $"Redirect-sign session '{entity.SessionId}' already exists.");
        }
    }

    /// <summary>The session after its expiry check, or null when it is unknown or dropped.</summary>
    public RedirectSessionEntity? Find(string sessionId, TimeSpan retention, Action<RedirectSessionEntity> onExpired)
    {
        if (!_sessions.TryGetValue(sessionId, out var entity))
        {
            return null;
        }

        var now = DateTimeOffset.UtcNow;
        lock (entity)
        {
            if (entity.RetainUntil is null && entity.Status != RedirectSessionStatus.Signing && now > entity.ExpiresAt)
            {
                entity.Status = RedirectSessionStatus.Expired;
                entity.RetainUntil = now + retention;
                onExpired(entity);
            }

            if (now <= entity.RetainUntil || entity.RetainUntil is null)
            {
                return entity;
            }
        }

        _sessions.TryRemove(sessionId, out _);
        return null;
    }

    /// <summary>Runs the expiry check over every session.</summary>
    public void Sweep(TimeSpan retention, Action<RedirectSessionEntity> onExpired)
    {
        foreach (var id in _sessions.Keys)
        {
            Find(id, retention, onExpired);
        }
    }
}

