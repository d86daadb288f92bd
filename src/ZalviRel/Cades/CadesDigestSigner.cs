using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.X509;
using ZalviRel.Internal;

namespace ZalviRel.Cades;

/// <summary>
/// Builds or completes BES-style CAdES signatures.
/// </summary>
public sealed class CadesDigestSigner
{
    private readonly CadesSignerOptions _options;

    /// <summary>Creates a detached CAdES signer with default options.</summary>
    public CadesDigestSigner() : this(new CadesSignerOptions { Detached = true })
    {
    }

    /// <summary>Creates a detached CAdES signer with explicit options.</summary>
    /// <param name="options">Signing options.</param>
    public CadesDigestSigner(CadesSignerOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        if (options.Profile != CadesProfile.Bes)
        {
            throw new NotSupportedException(
                $"CAdES profile '{options.Profile}' is not implemented. CadesDigestSigner supports CAdES-BES only.");
        }

        // With only a digest there are no content octets, so an attached signature cannot be
        // produced.
        if (!options.Detached)
        {
            throw new NotSupportedException(
                "CadesDigestSigner produces a detached CMS only — a digest-only signer has no content octets to encapsulate. " +
                "Set CadesSignerOptions.Detached = true, or use the content-based CadesSigner when an attached (embedded eContent) signature is required.");
        }

        _options = options;
    }

    /// <summary>
    /// Builds a detached CMS signedAttrs DER blob that can be passed to an external hash-mode signer.
    /// </summary>
    /// <param name="messageDigest">Hash of the content being signed.</param>
    /// <param name="signerCertificate">Signer certificate for <c>ESSCertIDv2</c>.</param>
    /// <returns>DER-encoded signedAttrs SET ready for external signing.</returns>
    public byte[] BuildDataToSign(byte[] messageDigest, X509Certificate2 signerCertificate)
    {
        ArgumentNullException.ThrowIfNull(messageDigest);
        ArgumentNullException.ThrowIfNull(signerCertificate);

        // This yields the same attribute SET that Sign builds, so an external signer can sign
        // these exact bytes. With signing time enabled, though, two separate calls produce
        // different timestamps.
        DerSet signedAttrs = BuildSignedAttributes(messageDigest, signerCertificate);
        return signedAttrs.GetDerEncoded();
    }

    /// <summary>
    /// Signs the supplied message digest with a <see cref="ZalviRel.Abstractions.ISigner"/>.
    /// </summary>
    /// <param name="messageDigest">Hash of the content being signed.</param>
    /// <param name="signer">Signing backend.</param>
    /// <returns>Complete detached CMS bytes containing signedAttrs and signature.</returns>
    public byte[] Sign(byte[] messageDigest, ZalviRel.Abstractions.ISigner signer)
    {
        ArgumentNullException.ThrowIfNull(messageDigest);
        ArgumentNullException.ThrowIfNull(signer);

        var bcCert = ZalviRel.Internal.BouncyCastleInterop.ToBcCertificate(signer.Certificate);
        DerSet signedAttrs = BuildSignedAttributes(messageDigest, signer.Certificate);

        // The signature covers the DER encoding of the signedAttrs SET, not the content digest
        // itself.
        byte[] dataToSign = signedAttrs.GetDerEncoded();

        byte[] rawSignature = signer.Sign(dataToSign, _options.DigestAlgorithm);

        var digestAlgorithm = new AlgorithmIdentifier(
            new DerObjectIdentifier(ZalviRel.Internal.BouncyCastleInterop.GetDigestOid(_options.DigestAlgorithm)),
            DerNull.Instance);

        // The signature algorithm is rsaEncryption, so the signer is expected to produce an RSA
        // PKCS#1 v1.5 signature, unless the certificate holds an elliptic-curve key: then it is
        // ecdsa-with-SHA*, and the signer produces an ECDSA signature.
        var signatureAlgorithm = ZalviRel.Internal.BouncyCastleInterop.GetEcdsaSignatureAlgorithm(signer.Certificate, _options.DigestAlgorithm)
            ?? new AlgorithmIdentifier(
                new DerObjectIdentifier("1.2.840.113549.1.1.1"), // rsaEncryption
                DerNull.Instance);

        // The signer is identified by issuer and serial, the same pair that the
        // signing-certificate-v2 ESSCertIDv2 references.
        var signerInfo = new SignerInfo(
            new SignerIdentifier(new IssuerAndSerialNumber(bcCert.IssuerDN, bcCert.SerialNumber)),
            digestAlgorithm,
            signedAttrs,
            signatureAlgorithm,
            new DerOctetString(rawSignature),
            null);

        // Content type id-data with null content marks this CMS as detached; verifiers must supply
        // the content separately.
        var encapContentInfo = new ContentInfo(new DerObjectIdentifier("1.2.840.113549.1.7.1"), null);

        var signedData = new SignedData(
            new DerSet(digestAlgorithm),
            encapContentInfo,
            new DerSet(Org.BouncyCastle.Asn1.Asn1Object.FromByteArray(bcCert.GetEncoded())),
            null,
            new DerSet(signerInfo));

        // The SignedData is wrapped in a ContentInfo tagged signedData, which forms the outer CMS
        // envelope.
        return new ContentInfo(
            new DerObjectIdentifier("1.2.840.113549.1.7.2"),
            signedData).GetDerEncoded();
    }

    private DerSet BuildSignedAttributes(byte[] messageDigest, X509Certificate2 signerCertificate)
    {
        // content-type and message-digest are mandatory whenever signed attributes are present.
        // The content type here must match the id-data eContentType set in Sign.
        var vector = new Asn1EncodableVector
        {
            new Org.BouncyCastle.Asn1.Cms.Attribute(
                CmsAttributes.ContentType,
                new DerSet(new DerObjectIdentifier("1.2.840.113549.1.7.1"))),
            new Org.BouncyCastle.Asn1.Cms.Attribute(
                CmsAttributes.MessageDigest,
                new DerSet(new DerOctetString(messageDigest))),
            new Org.BouncyCastle.Asn1.Cms.Attribute(
                new DerObjectIdentifier("1.2.840.113549.1.9.16.2.47"),
                new DerSet(SigningCertificateV2Attribute.Build(signerCertificate, _options.DigestAlgorithm)))
        };

        if (_options.IncludeSigningTime)
        {
            vector.Add(new Org.BouncyCastle.Asn1.Cms.Attribute(
                CmsAttributes.SigningTime,
                new DerSet(new Org.BouncyCastle.Asn1.Cms.Time(DateTime.UtcNow))));
        }

        // DerSet sorts its elements into DER order, so the encoded bytes are canonical no matter
        // what order the attributes were added in.
        return new DerSet(vector);
    }
}
