/*
 * Carries the overall PAdES outcome: per-signature and document-timestamp results, DSS data,
 * revision counts and a status, plus a factory for malformed input.
 */
using ZalviRel.Validation;

namespace ZalviRel.Pades;

public sealed record PadesValidationResult(
    bool IsValid,
    ValidationStatus Status,
    string Level,
    IReadOnlyList<PadesSignatureInfo> Signatures,
    IReadOnlyList<PadesDocumentTimestampInfo> DocumentTimestamps,
    PadesDssInfo? Dss,
    int TotalRevisions,
    bool LastRevisionCoveredBySignature,
    string? ErrorMessage = null
)
{
    /// <summary>
    /// Returns an invalid result with status Malformed, empty lists, no DSS and zero revisions,
    /// with the given reason as ErrorMessage.
    /// </summary>
    internal static PadesValidationResult Malformed(string reason)
    {
        return new PadesValidationResult(
            IsValid: false,
            Status: ValidationStatus.Malformed,
            Level: "PAdES",
            Signatures: Array.Empty<PadesSignatureInfo>(),
            DocumentTimestamps: Array.Empty<PadesDocumentTimestampInfo>(),
            Dss: null,
            TotalRevisions: 0,
            LastRevisionCoveredBySignature: false,
            ErrorMessage: reason
        );
    }
}
