using System.Collections.Concurrent;
using ZalviRel.Server.Abstractions;
using ZalviRel.Server.Sessions;

namespace ZalviRel.Server.AspNetCore.Models;

/// <summary>
/// Server-side bookkeeping for hash-only sessions. Tracks issued session ids
/// with their creation timestamps so the <c>result</c> endpoint can return a
/// crisp 400 for stale or unknown ids before forwarding into
/// <see cref="HashOnlySignSession.CompleteFromRawSignatureAsync"/>.
///
/// Bounded by design: <see cref="MaxActiveSessions"/> caps the registry's
/// memory footprint. When the cap is hit, new <c>Track</c> calls evict
/// TTL-expired entries first; if the registry is still full, the call
/// throws <see cref="InvalidOperationException"/> rather than admitting an
/// unbounded number of in-flight sessions.
/// </summary>
public sealed class HashOnlySessionRegistry
{
    /// <summary>Default TTL applied when none is supplied to the constructor.</summary>
    public static readonly TimeSpan DefaultTtl = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Upper bound on the number of concurrent hash-only sessions the registry
    /// will hold at once.
    ///
    /// Once the cap is hit, <see cref="Track"/> calls eviction first; if the
    /// registry is still full afterwards, the call throws to surface the
    /// problem rather than silently growing memory.
    /// </summary>
    public const int MaxActiveSessions = 256;

    private readonly IHashOnlySignSession _session;
    /// <summary>
    /// Ordinal comparison: ids are matched byte-for-byte, with no case or culture folding.
    /// </summary>
    private readonly ConcurrentDictionary<string, SessionEntry> _entries = new(StringComparer.Ordinal);
    private readonly Func<DateTimeOffset> _now;

    /// <summary>Creates a registry around the given hash-only session.</summary>
    public HashOnlySessionRegistry(IHashOnlySignSession session, TimeSpan? sessionTtl = null, Func<DateTimeOffset>? nowProvider = null)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        SessionTtl = sessionTtl ?? DefaultTtl;
        // The clock is injectable so TTL expiry can be driven deterministically; all age checks go
        // through it.
        _now = nowProvider ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>The configured per-session lifetime.</summary>
    public TimeSpan SessionTtl { get; }

    /// <summary>
    /// Records that <paramref name="sessionId"/> was just minted by the caller
    /// (typically <c>StartAsync</c>) so subsequent <c>TryClassify</c> lookups
    /// can resolve it without round-tripping into the underlying session.
    ///
    /// Throws <see cref="InvalidOperationException"/> if the registry is at
    /// its hard cap <see cref="MaxActiveSessions"/> AND no entries can be
    /// evicted (every entry is still within its TTL).
    /// </summary>
    public void Track(string sessionId)
    {
        // Opportunistic eviction first: drops entries older than the TTL
        // so a backlog of abandoned-but-not-yet-finished sessions cannot
        // permanently inflate the registry.
        EvictExpired();

        // Checked after eviction, so only sessions still inside their TTL count here. Racing Track
        // calls can each pass this check and overshoot the cap slightly.
        if (_entries.Count >= MaxActiveSessions)
        {
            throw new InvalidOperationException(
                $"Hash-only session registry is at capacity ({MaxActiveSessions}). " +
                "Increase MaxActiveSessions or wait for in-flight sessions to complete.");
        }

        // The indexer overwrites, so tracking an existing id resets its creation time instead of
        // adding an entry or throwing.
        _entries[sessionId] = new SessionEntry(_now());
    }

    /// <summary>
    /// Classifies whether <paramref name="sessionId"/> is currently usable.
    /// Returns <see cref="SessionLookup.Expired"/> when the id was issued but
    /// has aged past TTL, <see cref="SessionLookup.NotFound"/> when the id is
    /// unknown, and <see cref="SessionLookup.Active"/> otherwise.
    /// </summary>
    public SessionLookup TryClassify(string sessionId)
    {
        if (!_entries.TryGetValue(sessionId, out var entry))
        {
            return SessionLookup.NotFound;
        }

        // Strictly greater: an entry exactly SessionTtl old is still Active. With the 5-minute
        // default, an id made at 12:00:00 expires only after 12:05:00.
        if (_now() - entry.CreatedAt > SessionTtl)
        {
            // Atomic remove+cancel: only the caller that wins the race
            // removes the entry — and only that caller fires Cancel.
            // A concurrent caller observes the entry already gone and
            // returns Expired without double-cancelling.
            if (_entries.TryRemove(sessionId, out _))
            {
                // Expired ids are cancelled as well as removed, so a paired StartAsync caller
                // stops waiting for a result that can no longer arrive.
                CancelUnderlying(sessionId);
            }
            // Reported Expired even when another caller won the removal, so concurrent lookups
            // agree on the outcome.
            return SessionLookup.Expired;
        }

        return SessionLookup.Active;
    }

    /// <summary>
    /// Removes a tracked session id without touching the underlying
    /// session.
    /// </summary>
    public void Forget(string sessionId)
    {
        // Used when the session ends normally; cancelling here would disturb a session that
        // already completed.
        _entries.TryRemove(sessionId, out _);
    }

    /// <summary>
    /// Removes a tracked session id AND tells the underlying
    /// <see cref="HashOnlySignSession"/> to cancel the session, so a paired
    /// <c>StartAsync</c> caller unblocks promptly.
    /// </summary>
    public void ForgetAndCancel(string sessionId)
    {
        // Cancel runs even when the id was not tracked, so an untracked or already-evicted id
        // still unblocks its waiter.
        _entries.TryRemove(sessionId, out _);
        CancelUnderlying(sessionId);
    }

    /// <summary>Number of currently-tracked session ids. For diagnostics and tests.</summary>
    public int Count => _entries.Count;

    /// <summary>
    /// The underlying hash-only session, exposed so the endpoint can route
    /// the raw result string through it.
    /// </summary>
    public IHashOnlySignSession Session => _session;

    /// <summary>
    /// Drops TTL-expired entries and cancels their underlying sessions.
    /// Caller (<see cref="Track"/>) takes its own
    /// <see cref="ConcurrentDictionary{TKey,TValue}.Count"/> check
    /// after this returns; under concurrency the two reads may not see the same
    /// value, in which case the registry can transiently exceed
    /// <see cref="MaxActiveSessions"/> by the number of racing threads.
    /// </summary>
    private void EvictExpired()
    {
        var now = _now();
        // Enumerating a ConcurrentDictionary while removing from it is allowed; entries added or
        // removed concurrently may or may not be seen.
        foreach (var kv in _entries)
        {
            if (now - kv.Value.CreatedAt > SessionTtl)
            {
                // Only the thread that actually removes the entry cancels it, matching the
                // single-cancel rule in TryClassify.
                if (_entries.TryRemove(kv.Key, out _))
                {
                    CancelUnderlying(kv.Key);
                }
            }
        }
    }

    private void CancelUnderlying(string sessionId)
    {
        // Cancellation only reaches the concrete HashOnlySignSession; any other implementation
        // just loses the bookkeeping entry.
        if (_session is HashOnlySignSession hashSession)
        {
            hashSession.Cancel(sessionId);
        }
    }

    private readonly record struct SessionEntry(DateTimeOffset CreatedAt);
}
