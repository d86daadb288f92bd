using System.Collections.Concurrent;

namespace ZalviRel.Desktop.Bridge;

/// <summary>
/// Per-slot PIN cache. Caches the operator's PIN per
/// (driverPath + slotId + tokenSerial) so repeated signing calls
/// against the same token don't re-prompt the operator every time.
/// </summary>
/// <remarks>
/// <para>
/// <b>Scope.</b> This cache lives only as long as the running
/// desktop process — there's no disk persistence.
/// </para>
/// <para>
/// <b>Thread safety.</b> The cache uses
/// <see cref="ConcurrentDictionary{TKey,TValue}"/>; concurrent
/// bridge requests against the same slot are race-safe.
/// </para>
/// <para>
/// <b>Lifetime.</b> Each entry has an explicit expiry
/// (DateTimeOffset.UtcNow + TTL). When the entry expires or when
/// the cache is explicitly cleared, the next lookup misses.
/// </para>
/// </remarks>
public sealed class BridgePinCache
{
    /// <summary>Default TTL for a cached entry (5 minutes).</summary>
    public static readonly TimeSpan DefaultTtl = TimeSpan.FromMinutes(5);

    private readonly ConcurrentDictionary<string, CachedPin> _cache = new();

    /// <summary>Raised on every cache mutation (set / remove /
    /// expiry-remove / clear).</summary>
    public event Action? Changed;

    /// <summary>True if an unexpired entry exists for this key.</summary>
    public bool TryGet(string key, out string pin)
    {
        // Expiry is checked lazily: an expired entry stays in the dictionary until a lookup for
        // its key, Remove or Clear drops it.
        if (_cache.TryGetValue(key, out var entry))
        {
            if (entry.ExpiresAt > DateTimeOffset.UtcNow)
            {
                pin = entry.Pin;
                return true;
            }
            // Expired — removing the entry counts as a change too. Only this stale entry is removed,
            // not one that a concurrent Set has just put under the key.
            if (_cache.TryRemove(new KeyValuePair<string, CachedPin>(key, entry))) Changed?.Invoke();
        }
        // On a miss or an expired entry the pin is the empty string, so callers must rely on the
        // return value.
        pin = "";
        return false;
    }

    /// <summary>Caches a PIN under <paramref name="key"/> for the
    /// given TTL (default 5 min).</summary>
    public void Set(string key, string pin, TimeSpan? ttl = null)
    {
        // The indexer overwrites any existing entry, so caching again restarts the TTL; Changed
        // fires even when the same PIN is stored.
        _cache[key] = new CachedPin(pin, DateTimeOffset.UtcNow.Add(ttl ?? DefaultTtl));
        Changed?.Invoke();
    }

    /// <summary>Clears one entry.</summary>
    public void Remove(string key)
    {
        if (_cache.TryRemove(key, out _)) Changed?.Invoke();
    }

    /// <summary>Clears everything and returns the number of
    /// entries cleared.</summary>
    public int Clear()
    {
        // Read before clearing so the result reports what was dropped; Changed is skipped when the
        // cache was already empty.
        var count = _cache.Count;
        _cache.Clear();
        if (count > 0) Changed?.Invoke();
        return count;
    }

    /// <summary>
    /// Includes expired entries that no lookup has removed yet.
    /// </summary>
    public int Count => _cache.Count;

    /// <summary>Builds the cache key from the driver path, slot id
    /// and token serial.</summary>
    public static string BuildKey(string driverPath, ulong slotId, string tokenSerial)
        => $"{driverPath}|{slotId}|{tokenSerial ?? "(no-serial)"}";

    private sealed record CachedPin(string Pin, DateTimeOffset ExpiresAt);
}
