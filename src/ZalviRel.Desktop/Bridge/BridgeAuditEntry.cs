using System.Collections.Concurrent;

namespace ZalviRel.Desktop.Bridge;

/// <summary>Single BridgeAuditEntry record. Records HTTP requests served AND
/// outgoing webhook deliveries; the <see cref="Kind"/> field tells the two
/// apart and <see cref="DisplayLine"/> formats each kind.</summary>
public sealed record BridgeAuditEntry(
    DateTimeOffset Timestamp,
    string Method,
    string Path,
    string Origin,
    int StatusCode,
    long DurationMs,
    BridgeAuditEntryKind Kind = BridgeAuditEntryKind.HttpRequest,
    string? JobId = null,
    int? Attempt = null,
    bool? Success = null,
    bool Highlight = false,
    string? Detail = null)
{
    /// <summary>
    /// Webhook lines show OK only when Success is true, so a null Success reads as FAIL. Request
    /// lines pad Method to four characters and drop the origin arrow when Origin is empty, e.g.
    /// "09:15:02  GET  /status  →  200  (4 ms)".
    /// </summary>
    public string DisplayLine => Kind == BridgeAuditEntryKind.WebhookDelivery
        ? $"{Timestamp.LocalDateTime:HH:mm:ss}  WEBHOOK  job:{JobId}#{Attempt}  →  {StatusCode} {(Success == true ? "OK" : "FAIL")}  ({DurationMs} ms)"
            + (string.IsNullOrEmpty(Detail) ? "" : "  · " + Detail)
        : $"{Timestamp.LocalDateTime:HH:mm:ss}  {Method,-4} {Path}  →  {StatusCode}  ({DurationMs} ms)"
            + (string.IsNullOrEmpty(Origin) ? "" : $"  ← {Origin}");
}
