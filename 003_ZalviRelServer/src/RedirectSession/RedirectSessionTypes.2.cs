namespace ZalviRel.Server.RedirectSession;

/// <summary>
/// Lifecycle states for a redirect-mode signing session.
/// </summary>
public enum RedirectSessionStatus
{
    /// <summary>Session created; hash not yet computed.</summary>
    Pending,
    /// <summary>Hash computed; waiting for the device signature.</summary>
    AwaitingSignature,
    /// <summary>Signing in progress.</summary>
    Signing,
    /// <summary>Device signature received and completion payload ready.</summary>
    Completed,
    /// <summary>TTL elapsed before signature was received.</summary>
    Expired,
    /// <summary>Cancelled.</summary>
    Cancelled,
}

/// <summary>
/// Return mode for a redirect-mode signing session.
/// </summary>
public enum RedirectReturnMode
{
    /// <summary>Navigate to the callback URL with the result as a query parameter.</summary>
    Redirect,
    /// <summary>POST a result form to the callback URL.</summary>
    Post,
}

/// <summary>
/// CAdES signature level requested for a redirect-mode session.
/// </summary>
public enum RedirectSignatureLevel
{
    /// <summary>CAdES-BES: no timestamp.</summary>
    Bes,
    /// <summary>CAdES-T: requires timestamp.</summary>
    T,
    /// <summary>ES-X Long: requires timestamp + Certificate Values + Revocation Values.</summary>
    EsXLong,
}

/// <summary>
/// Signature format requested for a redirect-mode session.
/// </summary>
public enum RedirectSignatureFormat
{
    /// <summary>CAdES flow.</summary>
    Cades,
    /// <summary>XAdES flow.</summary>
    Xades,
}

/// <summary>
/// Delivery outcome returned by the POST-return delivery seam.
/// </summary>
public enum RedirectPostDeliveryOutcome
{
    /// <summary>Payload was written to the HTTP response successfully.</summary>
    Delivered,
    /// <summary>Session not found or expired.</summary>
    NotFound,
    /// <summary>Session is not yet completed.</summary>
    NotCompleted,
    /// <summary>Session's ReturnMode is not Post.</summary>
    WrongReturnMode,
    /// <summary>Result was already consumed.</summary>
    AlreadyConsumed,
}
