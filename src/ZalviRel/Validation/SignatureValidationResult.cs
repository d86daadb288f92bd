/*
 * Records that hold the outcome of checking a SignedCms. One overall flag and status sit above one
 * entry per signer, and each entry records its signature, message digest and signing-certificate
 * checks separately. A signer entry can also carry an optional timestamp result and long-term
 * data. The timestamp result keeps the token's generation time, imprint check, TSA signature
 * check, TSA certificate and policy OID.
 */
using System.Security.Cryptography.X509Certificates;

namespace ZalviRel.Validation;

/// <summary>Aggregated verification result for a SignedCms.</summary>
public sealed record SignatureValidationResult(
    bool                           IsValid,
    ValidationStatus               Status,
    IReadOnlyList<SignerValidationInfo> Signers,
    string?                        ErrorMessage = null)
{
    /// <summary>
    /// Returns an invalid result with Malformed status, an empty signer list rather than null, and
    /// the given reason as ErrorMessage.
    /// </summary>
    public static SignatureValidationResult Malformed(string reason) =>
        new SignatureValidationResult(false, ValidationStatus.Malformed, Array.Empty<SignerValidationInfo>(), reason);
}

/// <summary>Per-signer cryptographic verification outcome.</summary>
public sealed record SignerValidationInfo(
    X509Certificate2           SignerCertificate,
    System.Security.Cryptography.HashAlgorithmName DigestAlgorithm,
    bool                       SignatureValid,
    bool                       MessageDigestValid,
    bool                       SigningCertificateReferenceValid,
    DateTimeOffset?            SigningTime,
    TimestampValidationInfo?   Timestamp         = null,
    CadesLongTermData?         LongTermData      = null);

/// <summary>Validation result for an embedded RFC 3161 timestamp token.</summary>
public sealed record TimestampValidationInfo(
    DateTimeOffset             GenTime,
    System.Security.Cryptography.HashAlgorithmName ImprintAlgorithm,
    bool                       MessageImprintValid,
    bool                       TsaSignatureValid,
    X509Certificate2?          TsaCertificate,
    string                     PolicyOid);
