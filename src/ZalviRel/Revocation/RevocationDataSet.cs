namespace ZalviRel.Revocation;

/// <summary>
/// Certificate revocation data destined for embedding in a PAdES LTV document
/// (the PDF DSS dictionary / ETSI EN 319 142 revocation values).
/// </summary>
public sealed record RevocationDataSet(
    IReadOnlyList<byte[]> Crls,
    IReadOnlyList<byte[]> OcspResponses)
{
    /// <summary>A data set with no revocation data.</summary>
    public static RevocationDataSet Empty { get; } =
        new(Array.Empty<byte[]>(), Array.Empty<byte[]>());
}
