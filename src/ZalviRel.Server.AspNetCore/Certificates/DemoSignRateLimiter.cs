/*
 * Limits how often each key may succeed within a rolling one-hour window. Each key gets its own
 * queue of UTC hit times in a shared concurrent dictionary. Every call drops times older than an
 * hour, then either records a hit or reports how long until the oldest one expires.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace ZalviRel.Server.AspNetCore.Certificates
{
    /// <summary>Simple per-key sliding window rate limiter (submissions per rolling hour).</summary>
    public sealed class DemoSignRateLimiter
    {
        private readonly int _maxPerHour;
        public int MaxPerHour => _maxPerHour;
        /// <summary>
        /// Per-key queues hold hit times in arrival order, so the head is always the oldest;
        /// entries stay in the dictionary once created.
        /// </summary>
        private readonly ConcurrentDictionary<string, Queue<DateTime>> _hits = new ConcurrentDictionary<string, Queue<DateTime>>();

        public DemoSignRateLimiter(int maxPerHour)
        {
            if (maxPerHour < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(maxPerHour));
            }

            _maxPerHour = maxPerHour;
        }

        /// <summary>Returns true when <paramref name="key"/> is under the limit; records a hit when allowed.</summary>
        public bool TryAcquire(string key, out TimeSpan retryAfter)
        {
            retryAfter = TimeSpan.Zero;
            var now = DateTime.UtcNow;
            var windowStart = now.AddHours(-1);
            var dq = _hits.GetOrAdd(key, static _ => new Queue<DateTime>());
            // Locking the queue itself keeps pruning, counting and enqueueing consistent for one
            // key while other keys proceed in parallel.
            lock (dq)
            {
                while (dq.Count > 0 && dq.Peek() < windowStart)
                {
                    dq.Dequeue();
                }

                if (dq.Count >= _maxPerHour)
                {
                    var oldest = dq.Peek();
                    // The wait ends when the oldest hit leaves the window. With a limit of 5 and
                    // the oldest hit 40 minutes ago, the result is 20 minutes.
                    retryAfter = oldest.AddHours(1) - now;
                    // Raised to one second so a caller is never told to retry after zero or a few
                    // milliseconds.
                    if (retryAfter < TimeSpan.FromSeconds(1))
                    {
                        retryAfter = TimeSpan.FromSeconds(1);
                    }

                    return false;
                }

                // Only allowed calls are recorded, so rejected attempts do not extend the wait.
                dq.Enqueue(now);
                return true;
            }
        }
    }
}
