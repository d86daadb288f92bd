/*
 * Records what checking one signature field found, with its signing details and CMS result, and
 * derives its validity.
 */
using ZalviRel.Validation;

namespace ZalviRel.Pades;

public sealed record PadesSignatureInfo(
    string FieldName,
    string? SubFilter,
    int Revision,
    bool CoversWholeDocument,
    bool ByteRangeConsistent,
    long SignedByteCount,
    DateTimeOffset? SignatureDate,
    string? Reason,
    string? Location,
    string? SignerName,
    SignatureValidationResult? Cms,
    string? ErrorMessage = null
)
{
    /// <summary>
    /// False whenever Cms is null; CoversWholeDocument does not affect it.
    /// </summary>
    public bool IsValid => ByteRangeConsistent && Cms?.IsValid == true;
}
