/*
 * Holds settings for generating a certificate: a required subject name, a key size defaulting to
 * 2048 bits, a SHA-256 signature hash, and optional validity bounds.
 */
using System.Security.Cryptography;

namespace ZalviRel.Certificates;

public sealed record CertificateGenerationOptions
{
    public CertificateGenerationOptions(string subjectName)
    {
        // Rejects a null, empty or whitespace-only subject before it is stored.
        ArgumentException.ThrowIfNullOrWhiteSpace(subjectName);
        SubjectName = subjectName;
    }

    public string SubjectName { get; init; }
    public int KeySizeBits { get; init; } = 2048;
    public HashAlgorithmName SignatureHash { get; init; } = HashAlgorithmName.SHA256;
    public DateTimeOffset? NotBefore { get; init; }
    public DateTimeOffset? NotAfter { get; init; }
}
