namespace ZalviRel.Exceptions;

/// <summary>
/// Failure while enumerating slots/certificates or performing a signing operation
/// on a PKCS#11 token (smart card).
/// </summary>
public sealed class TokenAccessException : SignApiException
{
    /// <summary>
    /// True when the native library failed to load due to a bitness mismatch
    /// (e.g. a 32-bit library in a 64-bit host).
    /// </summary>
    public bool IsArchitectureMismatch { get; init; }

    /// <summary>
    /// Neither constructor sets IsArchitectureMismatch; it stays false unless an object initializer
    /// sets it where the exception is thrown.
    /// </summary>
    public TokenAccessException(string message) : base(message) { }

    public TokenAccessException(string message, Exception innerException)
        : base(message, innerException) { }
}
