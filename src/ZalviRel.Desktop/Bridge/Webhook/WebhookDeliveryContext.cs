using System;

namespace ZalviRel.Desktop.Bridge.Webhook;

/// <summary>
/// Describes the context of a signed document being returned to a webhook callback.
/// </summary>
/// <param name="ForwardedAuthorization">
/// The authorization value forwarded to the webhook endpoint.
/// </param>
public sealed record WebhookDeliveryContext(
    string? JobId = null,
    string? DocumentId = null,
    DateTimeOffset? SignedAt = null,
    WebhookSignerInfo? Signer = null,
    string? ForwardedAuthorization = null);
