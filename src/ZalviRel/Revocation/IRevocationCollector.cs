using ZalviRel.Validation;

namespace ZalviRel.Revocation;

/// <summary>Collects CRL and OCSP data for every certificate of a chain.</summary>
public interface IRevocationCollector
{
    Task<RevocationDataSet> CollectAsync(CertificateChain chain, CancellationToken cancellationToken = default);
}
