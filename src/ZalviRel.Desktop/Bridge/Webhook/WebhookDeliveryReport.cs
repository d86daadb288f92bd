namespace ZalviRel.Desktop.Bridge.Webhook;

/// <summary>
/// Captures the outcome of a webhook delivery alongside the originating job.
/// </summary>
public sealed record WebhookDeliveryReport(WebhookJob Job, WebhookDeliveryResult Result);
