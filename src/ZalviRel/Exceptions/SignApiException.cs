namespace ZalviRel.Exceptions;

/// <summary>
/// Base exception for all ZalviRel failures. Callers should catch this for a
/// library-wide handler and the specific subclasses for targeted handling.
/// </summary>
public class SignApiException : Exception
{
    /// <summary>
    /// Left unsealed so each specific failure type in the library can derive from it.
    /// </summary>
    public SignApiException(string message) : base(message) { }

    public SignApiException(string message, Exception innerException)
        : base(message, innerException) { }
}
