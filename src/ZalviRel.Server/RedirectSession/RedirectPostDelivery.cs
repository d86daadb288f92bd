namespace ZalviRel.Server.RedirectSession;

/// <summary>
/// How a customer's "Complete Process" should be answered.
/// </summary>
public enum RedirectPostDeliveryOutcome
{
    Ready,
    /// <summary>Payload was written to the HTTP response successfully.</summary>
    Delivered,
    /// <summary>Session not found or expired.</summary>
    NotFound,
    /// <summary>Session is not yet completed.</summary>
    NotCompleted,
    /// <summary>Session's ReturnMode is not Post.</summary>
    WrongReturnMode,
    /// <summary>Result was already consumed.</summary>
    AlreadyConsumed
}

/// <summary>
/// The form fields posted to the return URL.
/// </summary>
public sealed record RedirectPostDelivery(
    string ReturnUrl,
    string IntegratorId,
    string SessionId,
    string Status,
    string Nonce,
    string MetadataJson,
    string CompletedAt,
    string SignedContentBase64,
    string SignerCertificateBase64,
    string Payload,
    string Signature);

/// <summary>
/// The outcome of preparing a POST delivery, with the delivery itself when one is ready.
/// </summary>
public sealed record RedirectPostDeliveryResult(
    RedirectPostDeliveryOutcome Outcome,
    RedirectPostDelivery? Delivery)
{
    /// <summary>
    /// Every outcome except Ready has a shared instance with a null Delivery, so these are returned
    /// without allocating a new result each time.
    /// </summary>
    public static readonly RedirectPostDeliveryResult NotFound =
        new(RedirectPostDeliveryOutcome.NotFound, null);

    public static readonly RedirectPostDeliveryResult NotCompleted =
        new(RedirectPostDeliveryOutcome.NotCompleted, null);

    public static readonly RedirectPostDeliveryResult WrongReturnMode =
        new(RedirectPostDeliveryOutcome.WrongReturnMode, null);

    public static readonly RedirectPostDeliveryResult AlreadyConsumed =
        new(RedirectPostDeliveryOutcome.AlreadyConsumed, null);
}
