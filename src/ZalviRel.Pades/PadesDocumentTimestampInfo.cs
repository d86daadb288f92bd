/*
 * Records what checking one document timestamp field found, and derives whether that timestamp
 * counts as valid.
 */
using ZalviRel.Validation;

namespace ZalviRel.Pades;

public sealed record PadesDocumentTimestampInfo(
    string FieldName,
    int Revision,
    bool CoversWholeDocument,
    bool ByteRangeConsistent,
    TimestampValidationInfo? Timestamp,
    string? ErrorMessage = null
)
{
    /// <summary>
    /// A null Timestamp makes this false; CoversWholeDocument plays no part.
    /// </summary>
    public bool IsValid => ByteRangeConsistent && Timestamp?.MessageImprintValid == true
        && Timestamp.TsaSignatureValid;
}
