using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ZalviRel.Abstractions;
using ZalviRel.Internal;
using ZalviRel.Timestamping;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Tsp;

namespace ZalviRel.Cades;

/// <summary>
/// Produces CAdES signatures with a timestamp (CAdES-T).
/// Sequence: build CAdES-BES → request a TSP timestamp over the SignerInfo signature value → embed it as an
/// unsigned attribute (id-aa-signatureTimeStampToken) on the single SignerInfo.
/// </summary>
public sealed class CadesTSigner
{
    /// <summary>
    /// This is the id-aa-signatureTimeStampToken attribute; CadesVerifier looks up the same OID to
    /// find the token.
    /// </summary>
    private const string SignatureTimeStampTokenOid = "1.2.840.113549.1.9.16.2.14";

    private readonly CadesSigner _besSigner;
    private readonly ITimestampClient _timestampClient;
    private readonly HashAlgorithmName _imprintHashAlgorithm;

    public CadesTSigner(ITimestampClient timestampClient)
        : this(timestampClient, new CadesSignerOptions(), null) { }

    public CadesTSigner(ITimestampClient timestampClient, CadesSignerOptions options)
        : this(timestampClient, options, null) { }

    /// <param name="imprintHashAlgorithm">
    /// Hash algorithm to use for the timestamp message imprint. Defaults to the signer's digest algorithm.
    /// </param>
    public CadesTSigner(ITimestampClient timestampClient, CadesSignerOptions options, HashAlgorithmName? imprintHashAlgorithm)
    {
        ArgumentNullException.ThrowIfNull(timestampClient);
        ArgumentNullException.ThrowIfNull(options);
        // The BES signer underneath rejects non-BES profiles anyway; checking here reports the
        // error against this constructor's argument.
        if (options.Profile != CadesProfile.Bes)
            throw new ArgumentException("CadesTSigner wraps a BES signer; CadesSignerOptions.Profile must be Bes.", nameof(options));

        _besSigner = new CadesSigner(options);
        _timestampClient = timestampClient;
        // When no imprint hash is given, the imprint uses the same digest as the signature, e.g.
        // SHA-256 for both.
        _imprintHashAlgorithm = imprintHashAlgorithm ?? options.DigestAlgorithm;
    }

    /// <summary>
    /// Produces a CAdES-T SignedData, DER-encoded, with the content embedded unless
    /// <see cref="CadesSignerOptions.Detached"/> is set.
    /// </summary>
    public Task<byte[]> SignAsync(
        byte[] content,
        X509Certificate2 signerCertificate,
        CancellationToken cancellationToken = default)
        => SignAsync(content, new X509CertificateSigner(signerCertificate), Array.Empty<X509Certificate2>(), cancellationToken);

    /// <summary>
    /// Same as <see cref="SignAsync(byte[], X509Certificate2, CancellationToken)"/>, but embeds
    /// <paramref name="extraCertificates"/> (intermediate CAs, ICP-Brasil chains) in the SignedData certificate pool.
    /// </summary>
    public Task<byte[]> SignAsync(
        byte[] content,
        X509Certificate2 signerCertificate,
        IEnumerable<X509Certificate2> extraCertificates,
        CancellationToken cancellationToken = default)
        => SignAsync(content, new X509CertificateSigner(signerCertificate), extraCertificates, cancellationToken);

    /// <summary>
    /// Signs <paramref name="content"/> with a custom <see cref="ISigner"/> (e.g., a HSM-backed signer).
    /// </summary>
    public Task<byte[]> SignAsync(
        byte[] content,
        ISigner signer,
        CancellationToken cancellationToken = default)
        => SignAsync(content, signer, Array.Empty<X509Certificate2>(), cancellationToken);

    public async Task<byte[]> SignAsync(
        byte[] content,
        ISigner signer,
        IEnumerable<X509Certificate2> extraCertificates,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(signer);
        ArgumentNullException.ThrowIfNull(extraCertificates);

        // The BES signature must be complete before timestamping, because the imprint is taken
        // over its signature value.
        var cadesBesBytes = _besSigner.Sign(content, signer, extraCertificates);

        return await AddTimestampAsync(cadesBesBytes, _timestampClient, _imprintHashAlgorithm, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Adds a timestamp to an existing CAdES-BES blob without re-signing.
    /// The timestamp message imprint is computed over the SignerInfo signature value.
    /// </summary>
    public static async Task<byte[]> AddTimestampAsync(
        byte[] cadesBesBytes,
        ITimestampClient timestampClient,
        HashAlgorithmName? imprintHashAlgorithm = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(cadesBesBytes);
        ArgumentNullException.ThrowIfNull(timestampClient);

        // The static entry point has no options to fall back on, so it defaults to SHA-256 rather
        // than to the signer's digest.
        var hash = imprintHashAlgorithm ?? HashAlgorithmName.SHA256;

        var cmsBes = new CmsSignedData(cadesBesBytes);
        // Single throws when the blob holds zero or several SignerInfos, so only single-signer
        // input can be timestamped.
        var signerInfo = cmsBes.GetSignerInfos().GetSigners().Single();

        // The message imprint is computed over the signature value of the SignerInfo being timestamped.
        var imprint = BouncyCastleInterop.ComputeHash(signerInfo.GetSignature(), hash);

        var timestampToken = await timestampClient.RequestTokenAsync(imprint, hash, cancellationToken)
            .ConfigureAwait(false);

        // The response bytes are wrapped as they are, so the client must return the token itself
        // (a ContentInfo), since the verifier parses the attribute value as a ContentInfo.
        var tsTokenAsn1 = Asn1Object.FromByteArray(timestampToken);

        var tsAttr = new Org.BouncyCastle.Asn1.Cms.Attribute(
            new DerObjectIdentifier(SignatureTimeStampTokenOid),
            new DerSet(tsTokenAsn1));

        var tsAttrTable = new AttributeTable(new Asn1EncodableVector(tsAttr));
        // This replaces the whole unsigned attribute table, so any unsigned attributes already on
        // the SignerInfo are lost. Signed attributes and the signature value stay untouched, so
        // the signature still verifies.
        var signerInfoUpdated = SignerInformation.ReplaceUnsignedAttributes(signerInfo, tsAttrTable);

        var updatedSignerStore = new SignerInformationStore(new[] { signerInfoUpdated });
        var cmsUpdated = CmsSignedData.ReplaceSigners(cmsBes, updatedSignerStore);
        return cmsUpdated.GetEncoded("DER");
    }
}
