using System;
using System.Collections.Generic;

namespace ZalviRel.Server.AspNetCore.Models;

/// <summary>
/// Result of verifying a signature.
/// </summary>
/// <param name="IsValid">
/// Whether the verification was successful.
/// </param>
/// <param name="Format">
/// The file format.
/// </param>
/// <param name="Status">
/// Readable verification status.
/// </param>
/// <param name="Signers">
/// Verification details for each signer.
/// </param>
/// <param name="ErrorMessage">
/// Error detail when verification fails.
/// Null when successful.
/// </param>
/// <param name="Document">
/// Verification details for PDF signatures. Null for CMS.
/// </param>
/// <param name="DocumentTimestamps">
/// Document timestamp verification results. Null when no document timestamps are present.
/// </param>
public sealed record VerifyResponse(
    bool IsValid,
    string Format,
    string Status,
    IReadOnlyList<VerifySignerInfo> Signers,
    string? ErrorMessage = null,
    VerifyDocumentInfo? Document = null,
    IReadOnlyList<VerifyDocumentTimestampInfo>? DocumentTimestamps = null);

/// <summary>
/// Verification details for an individual signer.
/// </summary>
/// <param name="SubjectName">
/// The certificate's Subject Distinguished Name.
/// </param>
/// <param name="IssuerName">
/// The certificate's Issuer Distinguished Name.
/// </param>
/// <param name="SerialNumber">
/// The certificate's serial number (hex string).
/// </param>
/// <param name="Thumbprint">
/// The SHA-256 thumbprint of the certificate.
/// </param>
/// <param name="DigestAlgorithm">
/// The digest algorithm used.
/// </param>
/// <param name="NotBefore">
/// The certificate's validity start (UTC).
/// </param>
/// <param name="NotAfter">
/// The certificate's validity end (UTC).
/// </param>
/// <param name="SignatureValid">
/// Whether the signature itself is valid.
/// </param>
/// <param name="MessageDigestValid">
/// Whether the document hash matches.
/// </param>
/// <param name="SigningCertificateReferenceValid">
/// Whether the signing certificate reference (ESSCertIDv2) is valid.
/// </param>
/// <param name="SigningTime">
/// The claimed signing time (from the signed attributes).
/// </param>
/// <param name="Timestamp">
/// Time-stamp verification details. Null when no time-stamp is present.
/// </param>
/// <param name="CertificateBase64Der">
/// The signer's certificate in Base64-encoded DER format.
/// </param>
/// <param name="LongTerm">
/// Long-term validation information. Null when not applicable.
/// </param>
/// <param name="Pdf">
/// PDF signature verification details. Null for non-PDF signatures (CMS/CAdES).
/// </param>
public sealed record VerifySignerInfo(
    string SubjectName,
    string IssuerName,
    string SerialNumber,
    string Thumbprint,
    string DigestAlgorithm,
    DateTimeOffset NotBefore,
    DateTimeOffset NotAfter,
    bool SignatureValid,
    bool MessageDigestValid,
    bool SigningCertificateReferenceValid,
    DateTimeOffset? SigningTime = null,
    VerifyTimestampInfo? Timestamp = null,
    string? CertificateBase64Der = null,
    VerifySignerLongTermInfo? LongTerm = null,
    VerifyPdfSignatureInfo? Pdf = null);

/// <summary>
/// Time-stamp verification details for an individual signer.
/// </summary>
/// <param name="Time">
/// The time indicated by the time-stamp.
/// </param>
/// <param name="TsaSubject">
/// The time-stamp token signer name.
/// </param>
/// <param name="MessageImprintValid">
/// Whether the message imprint matches the original signature.
/// </param>
/// <param name="TsaSignatureValid">
/// Whether the time-stamp signature itself is valid.
/// </param>
public sealed record VerifyTimestampInfo(
    DateTimeOffset Time,
    string TsaSubject,
    bool MessageImprintValid,
    bool TsaSignatureValid);

/// <summary>
/// Long-term validation (LT-level) information for an individual signer.
/// </summary>
/// <param name="EmbeddedCertificateCount">
/// Number of certificate values embedded in the CMS.
/// </param>
/// <param name="EmbeddedCrlCount">
/// Number of CRL values embedded in the CMS.
/// </param>
/// <param name="EmbeddedOcspResponseCount">
/// Number of OCSP response values embedded in the CMS.
/// </param>
/// <param name="RevocationStatus">
/// Whether embedded revocation info was used in path validation.
/// </param>
public sealed record VerifySignerLongTermInfo(
    int EmbeddedCertificateCount,
    int EmbeddedCrlCount,
    int EmbeddedOcspResponseCount,
    string RevocationStatus);
