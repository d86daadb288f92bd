using System.Collections.Concurrent;

namespace ZalviRel.Desktop.Bridge;

/// <summary>
/// Anahtar başına kayan pencereli süreç-içi hız sınırlayıcı.
/// </summary>
public sealed class BridgeRateLimiter
{
    private readonly ConcurrentDictionary<string, ConcurrentQueue<DateTimeOffset>> _buckets = new(StringComparer.OrdinalIgnoreCase);
    private readonly int _limit;
    private readonly TimeSpan _window;
    private readonly Func<DateTimeOffset> _now;

    /// <summary>
    /// 'limit' pencere başına izin verilen istek sayısıdır; pencere varsayılan olarak bir dakikadır,
    /// zaman sağlayıcı verilmezse UTC saat kullanılır.
    /// </summary>
    public BridgeRateLimiter(
        int limit = 60,
        TimeSpan? window = null,
        Func<DateTimeOffset>? nowProvider = null)
    {
        // A limit of zero would refuse every request, so only positive limits are accepted.
        if (limit <= 0) throw new ArgumentOutOfRangeException(nameof(limit), "Limit must be positive.");

        _limit = limit;
        _window = window ?? TimeSpan.FromMinutes(1);
        _now = nowProvider ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// 'key' için bir istek hakkı tüketmeyi dener. 'false' dönerse 'retryAfterSeconds' yeniden denemeden önce
    /// beklenecek saniyeyi verir.
    /// </summary>
    public bool TryAcquire(string key, out int retryAfterSeconds)
    {
        retryAfterSeconds = 0;

        var now = _now();
        var cutoff = now - _window;

        var queue = _buckets.GetOrAdd(key, _ => new ConcurrentQueue<DateTimeOffset>());

        // A timestamp exactly one window old counts as expired. With a 60 s window and now at
        // 10:01:00, an entry from 10:00:00 is dropped.
        while (queue.TryPeek(out var oldest) && oldest <= cutoff)
            queue.TryDequeue(out _);

        // Two threads can both pass this check before either enqueues, so under contention the
        // count can briefly go over the limit.
        if (queue.Count >= _limit)
        {
            // The queue can be emptied by another thread between the count check and this peek.
            // The else branch covers that case.
            if (queue.TryPeek(out var oldest))
            {
                var retryAt = oldest + _window;
                var diff = retryAt - now;
                // Rounded up and never below 1 s. With the oldest entry at 10:00:00.4, a 60 s
                // window and now at 10:00:30, the wait is 30.4 s, reported as 31.
                retryAfterSeconds = Math.Max(1, (int)Math.Ceiling(diff.TotalSeconds));
            }
            else
            {
                retryAfterSeconds = 1;
            }

            return false;
        }

        // Refused calls are never enqueued, so retrying while blocked does not push the wait
        // further out.
        queue.Enqueue(now);
        return true;
    }
}
