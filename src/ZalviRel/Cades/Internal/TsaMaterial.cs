/*
 * Holds a timestamp authority's certificate chain with its revocation data, plus an empty default.
 */
using System.Security.Cryptography.X509Certificates;
using ZalviRel.Revocation;

namespace ZalviRel.Cades.Internal;

internal readonly record struct TsaMaterial(
    IReadOnlyList<X509Certificate2> Chain,
    RevocationDataSet DataSet)
{
    public static TsaMaterial Empty { get; } = new(Array.Empty<X509Certificate2>(), RevocationDataSet.Empty);
}
