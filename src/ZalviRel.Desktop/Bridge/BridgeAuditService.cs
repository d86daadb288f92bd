using System.Collections.Concurrent;

namespace ZalviRel.Desktop.Bridge;

/// <summary>
/// Ring buffer of BridgeAuditEntry items, capped at 100 — keeps the
/// most recent so a long-running daemon can't OOM.
///
/// Thread-safety: ConcurrentQueue + a coarse lock around the trim
/// path.
/// </summary>
public sealed class BridgeAuditService
{
    private readonly ConcurrentQueue<BridgeAuditEntry> _entries = new();
    private readonly object _lock = new();
    private const int Capacity = 100;

    /// <summary>Fires whenever a new entry is recorded or the log is cleared.</summary>
    public event Action? Changed;

    /// <summary>Append an entry, drop the oldest if we're over Capacity.
    /// Generic — accepts any BridgeAuditEntry, including the
    /// WebhookDelivery kind.</summary>
    public void Record(BridgeAuditEntry entry)
    {
        _entries.Enqueue(entry);
        lock (_lock)
        {
            // The lock stops two concurrent Records from both seeing 101 entries and both
            // dequeuing, which would leave 99. Count can briefly exceed Capacity between Enqueue
            // and this trim. TryDequeue ends the loop if a concurrent Clear empties the queue.
            while (_entries.Count > Capacity && _entries.TryDequeue(out _)) { }
        }
        // Raised outside the lock, on the recording thread, so handlers must marshal to the UI
        // themselves.
        Changed?.Invoke();
    }

    /// <summary>Record the outcome of one outgoing webhook attempt, as a
    /// separate entry so "the webhook was never pinged" can be told apart
    /// from "the webhook was pinged but returned an error".</summary>
    public void RecordWebhookDelivery(string jobId, int attempt, string webhookUrl, int status, long durationMs, bool success, bool terminalFailure = false, string? error = null)
        => Record(new BridgeAuditEntry(
            Timestamp: DateTimeOffset.Now,
            Method: "WEBHOOK",
            Path: $"job:{jobId}#{attempt} → {webhookUrl}",
            Origin: null,
            StatusCode: status,
            DurationMs: durationMs,
            Kind: BridgeAuditEntryKind.WebhookDelivery,
            JobId: jobId,
            Attempt: attempt,
            Success: success,
            Highlight: terminalFailure,
            Detail: error));

    /// <summary>Newest-first snapshot.</summary>
    public IReadOnlyList<BridgeAuditEntry> Snapshot()
    {
        var arr = _entries.ToArray();
        // ToArray returns oldest first, so reversing gives newest first.
        Array.Reverse(arr);
        return arr;
    }

    /// <summary>Wipe the ring buffer.</summary>
    public void Clear()
    {
        while (_entries.TryDequeue(out _)) { }
        Changed?.Invoke();
    }
}
