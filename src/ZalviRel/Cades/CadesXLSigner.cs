/*
 * Adds the signer's certificate chain and the CRLs and OCSP responses collected for it to a CMS
 * signature as unsigned attributes. SignAsync first creates the signature with CadesSigner, then
 * passes it to UpgradeToXLAsync. The upgrade builds the chain, hands it to the revocation
 * collector, parses the CMS, adds the two attributes to its only signer and re-encodes the whole
 * structure. No state is shared between calls beyond the helpers set up in the constructor.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Esf;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.Ocsp;
using Org.BouncyCastle.Cms;
using ZalviRel.Abstractions;
using ZalviRel.Revocation;
using ZalviRel.Validation;

namespace ZalviRel.Cades;

public sealed class CadesXLSigner
{
    private readonly CadesSigner _besSigner;
    private readonly CertificateChainBuilder _chainBuilder;
    private readonly IRevocationCollector _revocationCollector;

    /// <summary>
    /// Passes null options, so the main constructor falls back to a default CadesSignerOptions.
    /// </summary>
    public CadesXLSigner(ICertificateResolver certificateResolver, IRevocationCollector revocationCollector) : this(certificateResolver, revocationCollector, null)
    {
    }

    public CadesXLSigner(ICertificateResolver certificateResolver, IRevocationCollector revocationCollector, CadesSignerOptions? options)
    {
        ArgumentNullException.ThrowIfNull(certificateResolver);
        ArgumentNullException.ThrowIfNull(revocationCollector);

        _besSigner = new CadesSigner(options ?? new CadesSignerOptions());
        _chainBuilder = new CertificateChainBuilder(certificateResolver, 10);
        _revocationCollector = revocationCollector;
    }

    /// <summary>
    /// Wraps the CRL client in an HttpRevocationCollector, so callers without their own collector
    /// get the same upgrade path.
    /// </summary>
    public CadesXLSigner(
        ICertificateResolver certificateResolver,
        ICrlClient crlClient,
        CadesSignerOptions? options = null)
        : this(certificateResolver, new HttpRevocationCollector(crlClient), options)
    {
    }

    public Task<byte[]> SignAsync(byte[] content, X509Certificate2 signerCertificate, CancellationToken cancellationToken = default)
        => SignAsync(content, new X509CertificateSigner(signerCertificate), cancellationToken);

    /// <summary>
    /// Signing runs synchronously; only the chain and revocation lookups in the upgrade step are
    /// awaited.
    /// </summary>
    public async Task<byte[]> SignAsync(byte[] content, ISigner signer, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(signer);

        var besSignature = _besSigner.Sign(content, signer);
        return await UpgradeToXLAsync(besSignature, signer.Certificate, cancellationToken).ConfigureAwait(false);
    }

    public async Task<byte[]> UpgradeToXLAsync(byte[] cadesSignature, X509Certificate2 signerCertificate, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(cadesSignature);
        ArgumentNullException.ThrowIfNull(signerCertificate);

        // The chain is built first because its certificates feed both the revocation collection
        // and the certificate-values attribute.
        var chain = await _chainBuilder.BuildAsync(signerCertificate, cancellationToken).ConfigureAwait(false);
        var dataSet = await _revocationCollector.CollectAsync(chain, cancellationToken).ConfigureAwait(false);

        var cmsSignedData = new CmsSignedData(cadesSignature);
        // Single throws unless the signature has exactly one signer, so multi-signer input cannot
        // be upgraded.
        var signerInfo = cmsSignedData.GetSignerInfos().GetSigners().Single();

        // Unsigned attributes
        var unsignedAttributes = signerInfo.UnsignedAttributes ?? new Org.BouncyCastle.Asn1.Cms.AttributeTable(new Asn1EncodableVector());

        // 1. Certificate Values
        var certificateValues = new CertificateValues(
            chain.Certificates.Select(c => X509CertificateStructure.GetInstance(Asn1Object.FromByteArray(c.RawData))).ToArray());
        
        // Add returns a new table rather than changing the existing one, so the result must be
        // reassigned or the attribute is lost.
        unsignedAttributes = unsignedAttributes.Add(
            new DerObjectIdentifier("1.2.840.113549.1.9.16.2.23"),
            certificateValues);

        // 2. Revocation Values
        var crlValues = dataSet.Crls.Select(b => CertificateList.GetInstance(Asn1Object.FromByteArray(b))).ToArray();
        var ocspValues = dataSet.OcspResponses.Select(b => BasicOcspResponse.GetInstance(Asn1Object.FromByteArray(b))).ToArray();
        
        // Empty arrays become null, so a missing CRL or OCSP list is left out of the encoding
        // instead of being written as an empty sequence. For example, two CRLs and no OCSP
        // responses encode only the CRL list.
        var revocationValues = new RevocationValues(
            crlValues.Length > 0 ? crlValues : null,
            ocspValues.Length > 0 ? ocspValues : null,
            null);

        unsignedAttributes = unsignedAttributes.Add(
            new DerObjectIdentifier("1.2.840.113549.1.9.16.2.24"),
            revocationValues);

        // Replace signer info with updated unsigned attributes
        var updatedSignerInfo = SignerInformation.ReplaceUnsignedAttributes(signerInfo, unsignedAttributes);

        var updatedStore = new SignerInformationStore(new[] { updatedSignerInfo });
        // Unsigned attributes are not covered by the signature value, so swapping the signer
        // leaves the existing signature verifiable.
        var updatedCms = CmsSignedData.ReplaceSigners(cmsSignedData, updatedStore);

        return updatedCms.GetEncoded("DER");
    }
}
