namespace ZalviRel.Exceptions;

/// <summary>
/// Verification failed for an internal/programming-level reason (for example an
/// unsupported hash or key type), as opposed to a verification that completed
/// and returned valid = false.
/// </summary>
public sealed class SignatureVerificationException : SignApiException
{
    /// <summary>
    /// Throw only when verification could not run; a signature that checks out invalid is returned
    /// as a result.
    /// </summary>
    public SignatureVerificationException(string message) : base(message) { }

    public SignatureVerificationException(string message, Exception innerException)
        : base(message, innerException) { }
}
