/*
 * Turns a PDF's PAdES verification result into the shared VerifyResponse model. Verify runs the
 * verifier once, then flattens each signature's CMS signers, each document timestamp and the DSS
 * counts into response records. BuildErrorMessage merges the document-level error with
 * per-signature and per-timestamp errors into one string. The registration extension adds this
 * class as a singleton, so the single verifier held in _verifier serves every call.
 */
using ZalviRel.Pades;
using ZalviRel.Server.AspNetCore.Abstractions;
using ZalviRel.Server.AspNetCore.Controllers;
using ZalviRel.Server.AspNetCore.Models;

namespace ZalviRel.Server.AspNetCore.Pades;

/// <summary>
/// PAdES-specific verification service using <see cref="PadesVerifier"/>.
/// Flattens PAdES signatures, DocumentTimestamps, and DSS information into the
/// shared <see cref="VerifyResponse"/> model.
/// </summary>
public sealed class PadesVerificationService : IPadesVerificationService
{
    /// <summary>
    /// Created once per service instance and reused for every Verify call.
    /// </summary>
    private readonly PadesVerifier _verifier = new();

    public VerifyResponse Verify(byte[] pdf)
    {
        var result = _verifier.Verify(pdf);

        // Flatten all CMS signer info from all PAdES signatures
        var signers = new List<VerifySignerInfo>();
        foreach (var sig in result.Signatures)
        {
            // Every CMS signer of this signature receives this same PDF-level record, so signers
            // within one signature share its field, revision and coverage data.
            var pdfSigInfo = new VerifyPdfSignatureInfo(
                sig.FieldName,
                sig.SubFilter,
                sig.Revision,
                sig.CoversWholeDocument,
                sig.ByteRangeConsistent,
                sig.SignedByteCount,
                sig.SignatureDate,
                sig.Reason,
                sig.Location,
                sig.SignerName);

            // A signature without CMS data adds no signer entry, but it still counts in
            // SignatureCount and its error still reaches the combined message.
            if (sig.Cms != null)
            {
                foreach (var signer in sig.Cms.Signers)
                {
                    signers.Add(VerifyController.MapSigner(signer, pdfSigInfo));
                }
            }
        }

        // Build DocumentTimestamp info
        var documentTimestamps = result.DocumentTimestamps.Select(t =>
            new VerifyDocumentTimestampInfo(
                FieldName:            t.FieldName,
                Revision:             t.Revision,
                IsValid:              t.IsValid,
                CoversWholeDocument:  t.CoversWholeDocument,
                Time:                 t.Timestamp?.GenTime,
                TsaSubject:           t.Timestamp?.TsaCertificate?.Subject,
                MessageImprintValid:  t.Timestamp?.MessageImprintValid ?? false,
                TsaSignatureValid:    t.Timestamp?.TsaSignatureValid ?? false,
                ErrorMessage:         t.ErrorMessage)).ToList();

        // Build overall error message: combine all sub-signature errors
        var errorMessage = BuildErrorMessage(result);

        // Build document-level info
        var documentInfo = new VerifyDocumentInfo(
            Level:                        result.Level,
            SignatureCount:               result.Signatures.Count,
            DocumentTimestampCount:       result.DocumentTimestamps.Count,
            TotalRevisions:               result.TotalRevisions,
            LastRevisionCoveredBySignature: result.LastRevisionCoveredBySignature,
            Dss:                          result.Dss is null
                                              ? null
                                              : new VerifyDssInfo(
                                                    result.Dss.CertificateCount,
                                                    result.Dss.CrlCount,
                                                    result.Dss.OcspResponseCount,
                                                    result.Dss.VriKeys));

        // Format is always "PAdES"; Status is the enum name of the verifier's status.
        return new VerifyResponse(
            IsValid:          result.IsValid,
            Format:           "PAdES",
            Status:           result.Status.ToString(),
            Signers:          signers,
            ErrorMessage:     errorMessage,
            Document:         documentInfo,
            DocumentTimestamps: documentTimestamps);
    }

    /// <summary>
    /// Returns null when there is no error at all; otherwise joins with " | ", e.g. document error
    /// "X", signature "Sig1" error "bad digest" and timestamp "TS1" error "expired" give "X | Sig1:
    /// bad digest | TS1: expired".
    /// </summary>
    private static string? BuildErrorMessage(PadesValidationResult result)
    {
        // Signature errors come before timestamp errors, each keeping the verifier's order and
        // prefixed with its field name.
        var subErrors = result.Signatures
            .Where(s => s.ErrorMessage is not null)
            .Select(s => $"{s.FieldName}: {s.ErrorMessage}")
            .Concat(result.DocumentTimestamps
                .Where(t => t.ErrorMessage is not null)
                .Select(t => $"{t.FieldName}: {t.ErrorMessage}"))
            .ToList();

        var combined = new List<string>();
        // The document-level error, when present, is placed first.
        if (result.ErrorMessage is not null)
            combined.Add(result.ErrorMessage);
        combined.AddRange(subErrors);

        return combined.Count > 0 ? string.Join(" | ", combined) : null;
    }
}
