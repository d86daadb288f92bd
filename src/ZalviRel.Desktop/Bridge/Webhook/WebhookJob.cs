namespace ZalviRel.Desktop.Bridge.Webhook;

/// <summary>One queued webhook delivery of a signed result.</summary>
public sealed class WebhookJob
{
    public string JobId { get; set; } = "";
    public string DiscoveryUrl { get; set; } = "";
    public string WebhookUrl { get; set; } = "";
    public WebhookSpec Spec { get; set; } = null!;
    public string Format { get; set; } = "";
    public string? SignedContentBase64 { get; set; }
    public string? DocumentId { get; set; }
    public string? ForwardedAuthorization { get; set; }
    public string? Origin { get; set; }
    public DateTimeOffset EnqueuedAt { get; set; }

    public WebhookJobStatus Status { get; set; } = WebhookJobStatus.Queued;
    public int Attempts { get; set; }
    public DateTimeOffset? LastAttemptAt { get; set; }

    /// <summary>HTTP status of the last attempt; 0 when none was received.</summary>
    public int LastResponseStatus { get; set; }
    public DateTimeOffset? NextAttemptAt { get; set; }
    public string? LastError { get; set; }
}

/// <summary>State of a <see cref="WebhookJob"/>; the API reports the names lower-cased.</summary>
public enum WebhookJobStatus
{
    Queued,
    Delivering,
    Delivered,
    Failed,
}

/// <summary>Outcome of one delivery attempt.</summary>
public sealed record WebhookDeliveryResult(bool Success, int WebhookStatus, long DurationMs, string? Error);

/// <summary>Discovery refused by policy.</summary>
public sealed class WebhookSecurityException(string message) : Exception(message);

/// <summary>Discovery fetch or parse failed.</summary>
public sealed class WebhookDiscoveryException(string message, Exception? inner = null) : Exception(message, inner);
