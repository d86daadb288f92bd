using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Esf;
using Org.BouncyCastle.Asn1.Ocsp;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Tsp;
using ZalviRel.Abstractions;
using ZalviRel.Cades.Internal;
using ZalviRel.Exceptions;
using ZalviRel.Internal;
using ZalviRel.Revocation;
using ZalviRel.Timestamping;
using ZalviRel.Validation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ZalviRel.Cades;

/// <summary>Produces ETSI EN 319 122-1 "ES X-Long Type 1" CAdES signatures.</summary>
public sealed class CadesEsxLongSigner
{
    /// <summary>
    /// This is the id-pkix-ocsp-nocheck extension. A certificate that carries it, typically an OCSP
    /// responder certificate, gets an empty revocation ref.
    /// </summary>
    private static readonly DerObjectIdentifier OcspNoCheckOid = new("1.3.6.1.5.5.7.48.1.5");

    private readonly CadesSigner _besSigner;
    private readonly CadesSignerOptions _options;
    private readonly CertificateChainBuilder _chainBuilder;
    private readonly IRevocationCollector _revocationCollector;
    private readonly TsaMaterialCollector _tsaMaterialCollector;
    private readonly ITimestampClient _timestampClient;
    private readonly HashAlgorithmName _timestampImprintHash;

    /// <summary>Initializes a new <see cref="CadesEsxLongSigner"/>.</summary>
    /// <param name="certificateResolver">Resolves issuer certificates while building the chain.</param>
    /// <param name="revocationCollector">Collects CRL/OCSP data for every chain certificate and the TSA chain.</param>
    /// <param name="timestampClient">RFC 3161 client used for the signature timestamp.</param>
    /// <param name="options">CAdES signer options; defaults are used when omitted.</param>
    /// <param name="timestampImprintHash">Digest algorithm for the signature timestamp imprint;
    /// defaults to <see cref="CadesSignerOptions.DigestAlgorithm"/> when omitted.</param>
    public CadesEsxLongSigner(
        ICertificateResolver certificateResolver,
        IRevocationCollector revocationCollector,
        ITimestampClient timestampClient,
        CadesSignerOptions? options = null,
        HashAlgorithmName? timestampImprintHash = null)
    {
        ArgumentNullException.ThrowIfNull(certificateResolver);
        ArgumentNullException.ThrowIfNull(revocationCollector);
        ArgumentNullException.ThrowIfNull(timestampClient);

        _options = options ?? new CadesSignerOptions();
        _besSigner = new CadesSigner(_options);
        // The limit of 10 passed to the chain builder caps the path length it will walk.
        _chainBuilder = new CertificateChainBuilder(certificateResolver, 10);
        _revocationCollector = revocationCollector;
        _tsaMaterialCollector = new TsaMaterialCollector(_chainBuilder, revocationCollector);
        _timestampClient = timestampClient;
        // The timestamp imprint hash may differ from the digest used for the refs. The refs always
        // use _options.DigestAlgorithm, which must be SHA-256, SHA-384 or SHA-512, or DigestOidFor
        // throws.
        _timestampImprintHash = timestampImprintHash ?? _options.DigestAlgorithm;
    }

    /// <summary>Signs <paramref name="content"/>, timestamps it and embeds the full CRL/OCSP validation data,
    /// producing an ES X-Long Type 1 signature in one call.</summary>
    /// <param name="content">Raw content bytes to sign.</param>
    /// <param name="signerCertificate">End-entity certificate (with private key) to sign with.</param>
    /// <param name="cancellationToken">Cancels the operation.</param>
    /// <returns>The ES X-Long Type 1 CAdES (.p7m) bytes.</returns>
    /// <exception cref="LongTermDataException">The chain cannot reach a self-signed root, or mandatory CRL/OCSP data
    /// could not be collected for a chain certificate.</exception>
    /// <exception cref="TimestampException">A TSA timestamp request failed.</exception>
    public Task<byte[]> SignAsync(byte[] content, X509Certificate2 signerCertificate, CancellationToken cancellationToken = default)
        => SignAsync(content, new X509CertificateSigner(signerCertificate), cancellationToken);

    /// <summary>Same as the certificate overload, but the signature is produced through
    /// <see cref="ISigner"/>, so the key may live in a hardware cryptographic device.</summary>
    public async Task<byte[]> SignAsync(byte[] content, ISigner signer, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(signer);

        // This takes a private copy of the signer's certificate from its raw bytes. The chain is
        // then built from a certificate this method owns and disposes, independent of the
        // ISigner's instance.
        using var certSnapshot = new X509Certificate2(signer.Certificate.RawData);
        var bes = _besSigner.Sign(content, signer);
        return await UpgradeAsync(bes, certSnapshot, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Upgrades an existing BES/EPES PKCS#7 CAdES signature (e.g. produced by <see cref="CadesSigner"/>
    /// from a hardware-held key) to ES X-Long Type 1 by embedding a signature timestamp, complete CRL/OCSP
    /// references and the validation data for every certificate in the chain. The raw signature bytes inside
    /// <paramref name="cadesSignature"/> are preserved (no re-signing).</summary>
    /// <exception cref="LongTermDataException">The chain cannot reach a self-signed root, or mandatory CRL/OCSP data
    /// could not be collected for a chain certificate.</exception>
    /// <exception cref="TimestampException">A TSA timestamp request failed.</exception>
    public async Task<byte[]> UpgradeAsync(byte[] cadesSignature, X509Certificate2 signerCertificate, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(cadesSignature);
        ArgumentNullException.ThrowIfNull(signerCertificate);

        var chain = await _chainBuilder.BuildAsync(signerCertificate, cancellationToken).ConfigureAwait(false);
        var chainDataSet = await _revocationCollector.CollectAsync(chain, cancellationToken).ConfigureAwait(false);

        // ES X-Long Type 1 mandates revocation data for every certificate in the path all the way
        // to a self-signed root. Enforced before requesting the timestamp so the caller gets a
        // clear error when the chain terminates early.
        LongTermChainGuard.RequireReachesRoot(chain);

        var cms = new CmsSignedData(cadesSignature);
        // Single() throws unless the CMS holds exactly one signer, so counter-signed or
        // multi-signer inputs are rejected here.
        var signerInfo = cms.GetSignerInfos().GetSigners().Single();
        // If there are no unsigned attributes, an empty table is used so that the Add calls below
        // can build on it.
        var unsigned = signerInfo.UnsignedAttributes ?? new Org.BouncyCastle.Asn1.Cms.AttributeTable(new Asn1EncodableVector());

        var tsOid = new DerObjectIdentifier("1.2.840.113549.1.9.16.2.14");
        // An existing signature timestamp is reused rather than requested again. This makes a
        // second upgrade of the same signature avoid a new TSA call, although the attributes added
        // later are still appended.
        if (unsigned[tsOid] is null)
        {
            // The imprint covers the raw signature value of the single signer, which is what the
            // signature timestamp attribute stamps.
            var imprint = BouncyCastleInterop.ComputeHash(signerInfo.GetSignature(), _timestampImprintHash);
            var timestamp = await _timestampClient.RequestTokenAsync(imprint, _timestampImprintHash, cancellationToken).ConfigureAwait(false);
            unsigned = unsigned.Add(tsOid, Asn1Object.FromByteArray(timestamp));
        }

        // This reads the first value of the timestamp attribute, whether it was just added or was
        // already present. The TSA chain and its revocation data are then collected from that
        // token.
        var timestampToken = unsigned[tsOid].AttrValues[0].ToAsn1Object().GetEncoded();
        var tsaMaterial = await _tsaMaterialCollector.CollectAsync(timestampToken, cancellationToken).ConfigureAwait(false);
        var tsaChain = tsaMaterial.Chain;
        var tsaDataSet = tsaMaterial.DataSet;

        // This throws NotSupportedException before any attribute is added if the configured digest
        // is not in the SHA-2 set.
        var refsHashAlgorithm = new AlgorithmIdentifier(new DerObjectIdentifier(DigestOidFor(_options.DigestAlgorithm)));
        // CRLs and OCSP responses from the signer path and the TSA path are merged and
        // deduplicated by DER encoding. This lets one response shared by both paths be referenced
        // and embedded only once.
        var crls = chainDataSet.Crls
            .Concat(tsaDataSet.Crls)
            .Select(b => CertificateList.GetInstance(Asn1Object.FromByteArray(b)))
            .DistinctBy(c => Convert.ToHexString(c.GetEncoded("DER")))
            .ToArray();
        var ocsps = chainDataSet.OcspResponses
            .Concat(tsaDataSet.OcspResponses)
            .Select(b => BasicOcspResponse.GetInstance(Asn1Object.FromByteArray(b)))
            .DistinctBy(o => Convert.ToHexString(o.GetEncoded("DER")))
            .ToArray();

        var chainStructures = chain.Certificates
            .Select(c => X509CertificateStructure.GetInstance(Asn1Object.FromByteArray(c.RawData)))
            .ToArray();
        var ocspEmbeddedCertificates = ocsps
            .Where(o => o.Certs is not null)
            .SelectMany(o => o.Certs!.OfType<Asn1Encodable>())
            .Select(e => X509CertificateStructure.GetInstance(e.ToAsn1Object()))
            .Where(rc => !chainStructures.Any(cc => cc.Equals(rc)))
            .DistinctBy(rc => rc.SerialNumber)
            .ToArray();
        var tspDataChain = tsaChain
            .Select(c => X509CertificateStructure.GetInstance(Asn1Object.FromByteArray(c.RawData)))
            .ToArray();
        // Skip(1) drops the signer certificate, so CompleteCertificateRefs and CertificateValues
        // list only the other path certificates, the TSA certificates and the OCSP responder
        // certificates. Duplicates are removed by their full DER bytes.
        var fullChain = chainStructures.Skip(1)
            .Concat(ocspEmbeddedCertificates)
            .Concat(tspDataChain)
            .DistinctBy(c => Convert.ToHexString(c.GetEncoded("DER")))
            .ToArray();

        // One entry per certificate in the path, signer included, with *its own* CRL/OCSP and
        // hashes (every element — trust anchor included — gets a CRLRef /
        // OcspRepRef, unless self-issued or it has an id-pkix-ocsp-nocheck
        // extension, in which case it gets none). Per ETSI EN 319 122-1.
        var crlOcspRefs = new List<CrlOcspRef>();
        var usedCrls = new List<CertificateList>();
        var usedOcsps = new List<BasicOcspResponse>();
        // The signer certificate is prepended, so the revocation refs hold one entry for it
        // followed by one entry per fullChain element, in the same order as
        // CompleteCertificateRefs. With a 3-certificate path, 1 OCSP responder certificate and 2
        // TSA certificates, that gives 1 + 2 + 1 + 2 = 6 refs.
        foreach (var structure in new[] { chainStructures[0] }.Concat(fullChain))
        {
            crlOcspRefs.Add(BuildRevocationRefFor(structure, crls, ocsps, refsHashAlgorithm, usedCrls, usedOcsps));
        }

        unsigned = unsigned.Add(
            new DerObjectIdentifier("1.2.840.113549.1.9.16.2.21"),
            new CompleteCertificateRefs(
                fullChain.Select(c => BuildCertRef(c, refsHashAlgorithm)).ToArray()));
        unsigned = unsigned.Add(
            new DerObjectIdentifier("1.2.840.113549.1.9.16.2.22"),
            new CompleteRevocationRefs(crlOcspRefs.ToArray()));
        var certificateValues = new CertificateValues(fullChain);
        unsigned = unsigned.Add(
            new DerObjectIdentifier("1.2.840.113549.1.9.16.2.23"),
            certificateValues);
        // Empty lists become null so that RevocationValues omits the field rather than encoding an
        // empty sequence.
        var revocationValues = new RevocationValues(
            usedCrls.Count > 0 ? usedCrls.ToArray() : null,
            usedOcsps.Count > 0 ? usedOcsps.ToArray() : null,
            null);
        unsigned = unsigned.Add(
            new DerObjectIdentifier("1.2.840.113549.1.9.16.2.24"),
            revocationValues);

        // Only the unsigned attributes are replaced. The signed attributes and the signature value
        // keep their bytes, so the original signature still verifies.
        var updatedSigner = SignerInformation.ReplaceUnsignedAttributes(signerInfo, unsigned);
        var updatedStore = new SignerInformationStore(updatedSigner);
        return CmsSignedData.ReplaceSigners(cms, updatedStore).GetEncoded("DER");
    }

    private static OtherCertID BuildCertRef(X509CertificateStructure structure, AlgorithmIdentifier hashAlgorithm)
    {
        // The certificate hash covers the full DER certificate and uses the same algorithm as the
        // refs, mapped back from its OID.
        var hash = BouncyCastleInterop.ComputeHash(structure.GetEncoded("DER"), HashNameFor(hashAlgorithm));
        var issuer = new GeneralNames(new GeneralName(structure.Issuer));
        return new OtherCertID(
            new OtherHash(new OtherHashAlgAndValue(hashAlgorithm, hash)),
            new IssuerSerial(issuer, structure.SerialNumber));
    }

    // Builds the CompleteRevocationRefs entry for one certificate in the path: per ETSI
    // EN 319 122-1, every element has its own CRLRef/OcspRepRef (matching issuer/serial
    // against the collected OCSP/CRL data), unless that element is self-issued or has an
    // id-pkix-ocsp-nocheck extension, in which case it gets an entry with neither ref set.
    // usedCrls/usedOcsps accumulate the distinct responses actually referenced across the
    // path, embedded once in RevocationValues.
    private static CrlOcspRef BuildRevocationRefFor(
        X509CertificateStructure target,
        CertificateList[] crls,
        BasicOcspResponse[] ocsps,
        AlgorithmIdentifier hashAlgorithm,
        List<CertificateList> usedCrls,
        List<BasicOcspResponse> usedOcsps)
    {
        // Equivalent compares names structurally rather than by their encoded bytes. Any
        // self-issued certificate, roots included, skips revocation lookup.
        var isSelfIssued = target.Issuer.Equivalent(target.Subject);
        // id-pkix-ocsp-nocheck lives on the target's TBSCertificate.extensions
        // (RFC 6960 §4.2.2.2.1).
        var isOcspNocheck = target.TbsCertificate.Extensions?.GetExtension(OcspNoCheckOid) is not null;
        if (isSelfIssued || isOcspNocheck)
        {
            return new CrlOcspRef(null, null, null);
        }

        var hashName = HashNameFor(hashAlgorithm);
        var matchingOcsps = ocsps.Where(o => o.TbsResponseData.Responses.OfType<Asn1Encodable>()
            .Select(r => SingleResponse.GetInstance(r.ToAsn1Object()))
            .Any(sr => MatchesCertId(sr.CertId, target))).ToArray();
        // OCSP takes precedence. When any OCSP response covers the target, CRLs for it are not
        // referenced or embedded.
        if (matchingOcsps.Length > 0)
        {
            foreach (var ocsp in matchingOcsps)
            {
                // Contains relies on reference identity of the merged array's entries. Since those
                // entries were already deduplicated, each response is embedded at most once.
                if (!usedOcsps.Contains(ocsp))
                {
                    usedOcsps.Add(ocsp);
                }
            }
            return new CrlOcspRef(
                null,
                new OcspListID(matchingOcsps.Select(o => new OcspResponsesID(
                    new OcspIdentifier(o.TbsResponseData.ResponderID, o.TbsResponseData.ProducedAt),
                    new OtherHash(new OtherHashAlgAndValue(hashAlgorithm, BouncyCastleInterop.ComputeHash(o.GetEncoded("DER"), hashName))))).ToArray()),
                null);
        }

        // A CRL is matched only by issuer name. Every CRL from that issuer is referenced, without
        // checking whether it covers the target's serial number.
        var matchingCrls = crls.Where(c => c.Issuer.Equivalent(target.Issuer)).ToArray();
        if (matchingCrls.Length > 0)
        {
            foreach (var crl in matchingCrls)
            {
                if (!usedCrls.Contains(crl))
                {
                    usedCrls.Add(crl);
                }
            }
            return new CrlOcspRef(
                new CrlListID(matchingCrls.Select(c => new CrlValidatedID(
                    new OtherHash(new OtherHashAlgAndValue(hashAlgorithm, BouncyCastleInterop.ComputeHash(c.GetEncoded("DER"), hashName))),
                    new CrlIdentifier(c.Issuer, c.ThisUpdate.ToDateTime()))).ToArray()),
                null,
                null);
        }

        var targetCert = new X509Certificate2(target.GetEncoded("DER"));
        try
        {
            // The absence of revocation data is accepted only for a certificate that advertises no
            // CRL distribution point and no OCSP responder. In that case it gets an empty ref, as
            // self-issued certificates do.
            if (targetCert.GetCrlDistributionPointUrls().Count > 0 || targetCert.GetOcspResponderUrls().Count > 0)
            {
                throw new LongTermDataException(
                    $"No revocation data (CRL/OCSP) could be collected for '{target.Subject}' although it "
                    + "advertises revocation endpoints. ES X-Long requires the revocation status of the whole path embedded — check CRL/OCSP endpoint reachability from this host.");
            }

            return new CrlOcspRef(null, null, null);
        }
        finally
        {
            targetCert.Dispose();
        }
    }

    private static bool MatchesCertId(CertID certId, X509CertificateStructure target)
    {
        // The serial number is checked first, as a cheap filter before the issuer-name hash is
        // computed.
        if (!certId.SerialNumber.Value.Equals(target.SerialNumber.Value))
        {
            return false;
        }

        // IssuerNameHash is checked for SHA-1 and SHA-2 certIDs; any other
        // certID hash algorithm falls back to a serial-only match.
        var issuerBytes = target.Issuer.GetEncoded("DER");
        byte[]? expectedIssuerHash = certId.HashAlgorithm.Algorithm.Id switch
        {
            "1.3.14.3.2.26" => SHA1.HashData(issuerBytes),
            "2.16.840.1.101.3.4.2.1" => SHA256.HashData(issuerBytes),
            "2.16.840.1.101.3.4.2.2" => SHA384.HashData(issuerBytes),
            "2.16.840.1.101.3.4.2.3" => SHA512.HashData(issuerBytes),
            _ => null,   // other: not computable here with the BCL SHA set
        };

        // An unknown certID hash algorithm makes this a serial-only match. Such a match can accept
        // a response for a different issuer that uses the same serial number. The issuer key hash
        // is never compared.
        return expectedIssuerHash is null || certId.IssuerNameHash.GetOctets().AsSpan().SequenceEqual(expectedIssuerHash);
    }

    /// <summary>Digest OID for the certificate and revocation refs.</summary>
    private static string DigestOidFor(HashAlgorithmName algorithm) => algorithm.Name switch
    {
        "SHA256" => "2.16.840.1.101.3.4.2.1",
        "SHA384" => "2.16.840.1.101.3.4.2.2",
        "SHA512" => "2.16.840.1.101.3.4.2.3",
        _ => throw new NotSupportedException("Unsupported digest algorithm for ES X-Long refs: " + algorithm.Name)
    };

    private static HashAlgorithmName HashNameFor(AlgorithmIdentifier hashAlgorithm)
        => hashAlgorithm.Algorithm.Id switch
        {
            "2.16.840.1.101.3.4.2.1" => HashAlgorithmName.SHA256,
            "2.16.840.1.101.3.4.2.2" => HashAlgorithmName.SHA384,
            "2.16.840.1.101.3.4.2.3" => HashAlgorithmName.SHA512,
            _ => throw new NotSupportedException("Unsupported digest OID: " + hashAlgorithm.Algorithm.Id),
        };
}
