namespace ZalviRel.Exceptions;

/// <summary>
/// Failure while retrieving or storing the revocation material (OCSP responses,
/// CRLs) that an archival signature must embed.
/// </summary>
public sealed class LongTermDataException : SignApiException
{
    /// <summary>
    /// Pass the inner exception when wrapping a fetch or storage failure so its cause is kept.
    /// </summary>
    public LongTermDataException(string message) : base(message) { }

    public LongTermDataException(string message, Exception innerException)
        : base(message, innerException) { }
}
