using System;
using System.Collections.Generic;

namespace ZalviRel.Server.AspNetCore.Models;

/// <summary>
/// Structured information about a single PDF signature. <see cref="SignatureDate"/> is
/// <c>null</c> when no signing date is available.
/// </summary>
public sealed record VerifyPdfSignatureInfo(
    string FieldName,
    string SubFilter,
    int Revision,
    bool CoversWholeDocument,
    bool ByteRangeConsistent,
    long SignedByteCount,
    DateTimeOffset? SignatureDate,
    string Reason,
    string Location,
    string SignerName);

/// <summary>
/// Structured information about a DocMDP certification level and the composition of a PDF's
/// revisions. Signatures and document timestamps are reported by count only.
/// </summary>
public sealed record VerifyDocumentInfo(
    string Level,
    int SignatureCount,
    int DocumentTimestampCount,
    int TotalRevisions,
    bool LastRevisionCoveredBySignature,
    VerifyDssInfo? Dss);

/// <summary>
/// Summary of a PDF's <c>/DSS</c> dictionary (ISO 32000-2 §12.8.4.3). <see cref="VriKeys"/> lists
/// the keys of the <c>/VRI</c> sub-dictionary.
/// </summary>
public sealed record VerifyDssInfo(
    int CertificateCount,
    int CrlCount,
    int OcspResponseCount,
    IReadOnlyList<string> VriKeys);

/// <summary>
/// Outcome of RFC 3161 document-timestamp verification for a single document timestamp field.
/// </summary>
public sealed record VerifyDocumentTimestampInfo(
    string FieldName,
    int Revision,
    bool IsValid,
    bool CoversWholeDocument,
    DateTimeOffset? Time,
    string TsaSubject,
    bool MessageImprintValid,
    bool TsaSignatureValid,
    string ErrorMessage);

/// <summary>
/// Response envelope returned when verification cannot run at all, e.g. when the PDF cannot be
/// parsed.
/// </summary>
public sealed record VerifyErrorResponse(string Error, string Message);
