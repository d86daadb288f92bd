namespace ZalviRel.Exceptions;

/// <summary>
/// The timestamp authority could not be reached, rejected the request, or
/// returned a response that failed verification.
/// </summary>
public sealed class TimestampException : SignApiException
{
    /// <summary>
    /// Unreachable, rejected and unverifiable responses all use this type; the message and inner
    /// exception tell them apart.
    /// </summary>
    public TimestampException(string message) : base(message) { }

    public TimestampException(string message, Exception innerException)
        : base(message, innerException) { }
}
