/*
 * Converts .NET certificates into BouncyCastle certificates, maps hash names to digest and ECDSA
 * signature algorithm identifiers, and hashes byte arrays. Each hash-dependent member accepts only
 * the names SHA256, SHA384 and SHA512 and throws SignApiException for anything else.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.X9;
using ZalviRel.Exceptions;

using X509Certificate = Org.BouncyCastle.X509.X509Certificate;
using X509CertificateParser = Org.BouncyCastle.X509.X509CertificateParser;

namespace ZalviRel.Internal;

internal static class BouncyCastleInterop
{
    public static X509Certificate ToBcCertificate(X509Certificate2 cert)
    {
        ArgumentNullException.ThrowIfNull(cert);

        var parser = new X509CertificateParser();
        // Reparses the certificate's DER encoding instead of copying fields, so extensions reach
        // BouncyCastle exactly as encoded.
        return parser.ReadCertificate(cert.RawData);
    }

    /// <summary>
    /// Matching is on the exact HashAlgorithmName.Name string and is case-sensitive, so a name
    /// built as "sha256" throws.
    /// </summary>
    public static string GetDigestOid(HashAlgorithmName hash) => hash.Name switch
    {
        "SHA256" => "2.16.840.1.101.3.4.2.1",
        "SHA384" => "2.16.840.1.101.3.4.2.2",
        "SHA512" => "2.16.840.1.101.3.4.2.3",
        _ => throw new SignApiException($"Unsupported hash algorithm: {hash.Name}"),
    };

    /// <summary>
    /// ecdsa-with-SHA256/384/512, parameters absent (RFC 5758), when the certificate holds an
    /// elliptic-curve key; null for any other key.
    /// </summary>
    public static AlgorithmIdentifier? GetEcdsaSignatureAlgorithm(X509Certificate2 cert, HashAlgorithmName hash) =>
        cert.PublicKey.Oid.Value != "1.2.840.10045.2.1" ? null : new AlgorithmIdentifier(hash.Name switch
        {
            "SHA256" => X9ObjectIdentifiers.ECDsaWithSha256,
            "SHA384" => X9ObjectIdentifiers.ECDsaWithSha384,
            "SHA512" => X9ObjectIdentifiers.ECDsaWithSha512,
            _ => throw new SignApiException($"Unsupported hash algorithm: {hash.Name}"),
        });

    public static byte[] ComputeHash(byte[] data, HashAlgorithmName hash)
    {
        // An unsupported name throws before any hash instance is created, and the using
        // declaration disposes the instance once the hash is returned.
        using var digest = hash.Name switch
        {
            "SHA256" => (HashAlgorithm)SHA256.Create(),
            "SHA384" => (HashAlgorithm)SHA384.Create(),
            "SHA512" => (HashAlgorithm)SHA512.Create(),
            _ => throw new SignApiException($"Unsupported hash algorithm: {hash.Name}"),
        };

        return digest.ComputeHash(data);
    }
}
