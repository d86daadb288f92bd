using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Cms;
using ZalviRel.Internal;
using ZalviRel.Revocation;
using ZalviRel.Validation;

namespace ZalviRel.Cades.Internal;

/// <summary>
/// Finds the TSA signer certificate in a timestamp token, builds its chain up to a root and
/// collects CRL/OCSP data for that chain.
/// </summary>
internal sealed class TsaMaterialCollector(CertificateChainBuilder chainBuilder, IRevocationCollector revocationCollector)
{
    /// <param name="timestampToken">DER ContentInfo of the RFC 3161 token.</param>
    public async Task<TsaMaterial> CollectAsync(byte[] timestampToken, CancellationToken cancellationToken)
    {
        var tsaCert = ExtractTsaCertificate(timestampToken);
        // A token without the signer certificate gives no TSA chain and no revocation data,
        // without any error.
        if (tsaCert is null)
        {
            return TsaMaterial.Empty;
        }

        var tsaChain = await chainBuilder.BuildAsync(tsaCert, cancellationToken).ConfigureAwait(false);
        LongTermChainGuard.RequireReachesRoot(tsaChain);
        var dataSet = await revocationCollector.CollectAsync(tsaChain, cancellationToken).ConfigureAwait(false);
        return new TsaMaterial(tsaChain.Certificates, dataSet);
    }

    /// <summary>Reads the signing certificate from the CMS of the token.</summary>
    public static X509Certificate2? ExtractTsaCertificate(byte[] timestampToken)
    {
        var cms = new CmsSignedData(timestampToken);
        // Single() throws unless the token has exactly one signer.
        var signer = cms.GetSignerInfos().GetSigners().Cast<SignerInformation>().Single();
        var signerCert = cms.GetCertificates().EnumerateMatches(signer.SignerID).Cast<Org.BouncyCastle.X509.X509Certificate>().FirstOrDefault();
        return signerCert is null ? null : new X509Certificate2(signerCert.GetEncoded());
    }
}
