using System.Security.Cryptography;

namespace ZalviRel.Xades;

/// <summary>Algorithms of a XAdES signature. Init-only, so settings stay fixed after construction.</summary>
public sealed record XadesSignerOptions
{
    /// <summary>XMLDSig RSA signature-method URI.</summary>
    public string SignatureMethod { get; init; } = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";

    /// <summary>Digest-method URI of every Reference.</summary>
    public string DigestMethod { get; init; } = "http://www.w3.org/2001/04/xmlenc#sha256";

    /// <summary>Hash of the signing certificate's CertDigest (and of the X-L digests).</summary>
    public HashAlgorithmName CertDigestAlgorithm { get; init; } = HashAlgorithmName.SHA256;
}

/// <summary>Where the signed content sits relative to the Signature element.</summary>
public enum XadesVariant
{
    Enveloped,
    Enveloping,
    Detached,
}
