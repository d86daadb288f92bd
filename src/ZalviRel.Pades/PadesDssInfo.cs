using System.Collections.Generic;

namespace ZalviRel.Pades;

/// <summary>
/// Snapshot of a PAdES document's <c>/DSS</c> (Document Security Store)
/// dictionary.
/// </summary>
/// <param name="CertificateCount">
/// Number of certificates carried in <c>/Certs</c>.
/// </param>
/// <param name="CrlCount">
/// Number of Certificate Revocation Lists carried in <c>/CRLs</c>.
/// </param>
/// <param name="OcspResponseCount">
/// Number of OCSP responses carried in <c>/OCSPs</c>.
/// </param>
/// <param name="VriKeys">
/// Keys of the per-signature <c>/VRI</c> entries.
/// </param>
public sealed record PadesDssInfo(
    int CertificateCount,
    int CrlCount,
    int OcspResponseCount,
    IReadOnlyList<string> VriKeys);
