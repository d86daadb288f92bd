using System.Security.Cryptography;

namespace ZalviRel.Timestamping;

/// <summary>RFC 3161 client.</summary>
public interface ITimestampClient
{
    /// <summary>
    /// Requests a timestamp over <paramref name="imprint"/> and returns the DER of the
    /// TimeStampToken (a CMS ContentInfo carrying the TSA certificate), not the whole response.
    /// Failures throw <see cref="ZalviRel.Exceptions.TimestampException"/>.
    /// </summary>
    Task<byte[]> RequestTokenAsync(byte[] imprint, HashAlgorithmName hashAlgorithm, CancellationToken cancellationToken = default);
}
