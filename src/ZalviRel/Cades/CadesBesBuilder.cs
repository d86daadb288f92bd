using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Ess;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using ZalviRel.Abstractions;

namespace ZalviRel.Cades;

/// <summary>Builds CAdES-BES signer infos over Bouncy Castle.</summary>
internal static class CadesBesBuilder
{
    /// <summary>
    /// Creates the signed-attributes table generator that injects the CAdES-BES
    /// <c>signing-certificate-v2</c> attribute and the optional <c>signing-time</c>.
    /// </summary>
    public static CmsAttributeTableGenerator CreateSignedAttributesGenerator(
        System.Security.Cryptography.X509Certificates.X509Certificate2 signerCertificate,
        CadesSignerOptions options)
    {
        // Only the CAdES attributes are added here; the default generator supplies content-type
        // and message-digest itself.
        var extra = new Asn1EncodableVector();

        SigningCertificateV2 signingCertV2 = SigningCertificateV2Attribute.Build(
            signerCertificate,
            options.DigestAlgorithm);
        // signing-certificate-v2 binds the signature to one certificate by hashing it with the
        // configured digest algorithm.
        extra.Add(new Org.BouncyCastle.Asn1.Cms.Attribute(
            new DerObjectIdentifier("1.2.840.113549.1.9.16.2.47"),
            new DerSet(signingCertV2)));

        // The signing time is read from the local clock at generation time. It is a claim by the
        // signer, not a trusted timestamp.
        if (options.IncludeSigningTime)
        {
            extra.Add(new Org.BouncyCastle.Asn1.Cms.Attribute(
                CmsAttributes.SigningTime,
                new DerSet(new Org.BouncyCastle.Asn1.Cms.Time(DateTime.UtcNow))));
        }

        // The default generator adds a signing-time of its own when none is given, so with the
        // option off that one is removed again.
        return options.IncludeSigningTime
            ? new DefaultSignedAttributeTableGenerator(new AttributeTable(extra))
            : new WithoutSigningTimeGenerator(new AttributeTable(extra));
    }

    private sealed class WithoutSigningTimeGenerator(AttributeTable extra) : DefaultSignedAttributeTableGenerator(extra)
    {
        public override AttributeTable GetAttributes(IDictionary<CmsAttributeTableParameter, object> parameters)
            => base.GetAttributes(parameters).Remove(CmsAttributes.SigningTime);
    }
}

/// <summary>Co-signs an existing CMS signature by adding another SignerInfo.</summary>
public sealed class CadesCoSigner
{
    private readonly CadesSignerOptions _options;

    /// <summary>Creates a co-signer with default options.</summary>
    public CadesCoSigner() : this(new CadesSignerOptions())
    {
    }

    /// <summary>Creates a co-signer with explicit options.</summary>
    /// <param name="options">Co-signing options.</param>
    public CadesCoSigner(CadesSignerOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Only the BES profile is accepted; other profiles fail here at construction, not later at
        // signing.
        if (options.Profile != CadesProfile.Bes)
            throw new NotSupportedException("CadesCoSigner currently supports the BES profile only.");
        _options = options;
    }

    /// <summary>
    /// Adds a new <c>SignerInfo</c> to <paramref name="existingCmsBytes"/> and
    /// returns the updated DER-encoded CMS.
    /// </summary>
    public byte[] CoSign(
        byte[] existingCmsBytes,
        System.Security.Cryptography.X509Certificates.X509Certificate2 signerCertificate,
        byte[]? detachedContent = null)
    {
        return CoSign(
            existingCmsBytes,
            new X509CertificateSigner(signerCertificate),
            detachedContent);
    }

    /// <summary>Abstractions-based overload of <see cref="CoSign(byte[], System.Security.Cryptography.X509Certificates.X509Certificate2, byte[])"/>.</summary>
    public byte[] CoSign(
        byte[] existingCmsBytes,
        ZalviRel.Abstractions.ISigner signer,
        byte[]? detachedContent = null)
    {
        ArgumentNullException.ThrowIfNull(existingCmsBytes);
        ArgumentNullException.ThrowIfNull(signer);

        // The existing CMS is parsed once; its signers, certificates and content all come from
        // this parse.
        var parsed = new CmsSignedData(existingCmsBytes);
        var bcCert = ZalviRel.Internal.BouncyCastleInterop.ToBcCertificate(signer.Certificate);

        var signedAttrGenerator = CadesBesBuilder.CreateSignedAttributesGenerator(
            signer.Certificate,
            _options);

        var signatureFactory = new ZalviRel.Internal.SignerSignatureFactory(
            signer,
            _options.DigestAlgorithm);

        var signerInfoGenerator = new SignerInfoGeneratorBuilder()
            .WithSignedAttributeGenerator(signedAttrGenerator)
            .Build(signatureFactory, bcCert);

        var generator = new CmsSignedDataGenerator();

        // Preserve all existing signers.
        generator.AddSigners(parsed.GetSignerInfos());
        // The existing SignerInfos are copied as they are and never re-signed, so the new signer
        // is only appended after them.
        generator.AddSignerInfoGenerator(signerInfoGenerator);

        // Preserve certificates from the parent CMS, then make sure the
        // new co-signing certificate is present as well.
        var certificates = new List<Org.BouncyCastle.X509.X509Certificate>();
        // A null selector matches every certificate in the parent store, so all of them are
        // carried over.
        foreach (Org.BouncyCastle.X509.X509Certificate cert in
            parsed.GetCertificates().EnumerateMatches(null))
        {
            certificates.Add(cert);
        }

        // A certificate counts as present when issuer and serial both match. This stops the signer
        // certificate being embedded twice when it already signed the parent.
        bool alreadyContainsSigner = certificates.Any(c =>
            c.SerialNumber.Equals(bcCert.SerialNumber) &&
            c.IssuerDN.Equivalent(bcCert.IssuerDN, false));

        if (!alreadyContainsSigner)
            certificates.Add(bcCert);

        // AddCertificates is called through the base generator type. The parent's CRLs are
        // carried over as well.
        CmsSignedGenerator signedGenerator = generator;
        signedGenerator.AddCertificates(
            Org.BouncyCastle.Utilities.Collections.CollectionUtilities.CreateStore(certificates));
        signedGenerator.AddCrls(parsed.GetCrls());

        CmsProcessable? content;
        bool encapsulate;

        // Encapsulated content takes priority, and any detachedContent passed in is then ignored.
        // The result stays attached to match the parent.
        if (parsed.SignedContent != null)
        {
            content = parsed.SignedContent;
            encapsulate = true;
        }
        else if (detachedContent != null)
        {
            // For a detached parent, the caller's bytes are hashed for the new signer but not
            // embedded, so the output stays detached.
            content = new CmsProcessableByteArray(detachedContent);
            encapsulate = false;
        }
        else
        {
            // A detached parent with no content supplied cannot be co-signed, because the new
            // signer needs the content to compute its message digest.
            throw new ZalviRel.Exceptions.SignApiException(
                "Existing CMS is detached and no detachedContent was supplied.");
        }

        var result = generator.Generate(content, encapsulate);
        // DER encoding gives a deterministic byte form for the whole structure.
        return result.GetEncoded("DER");
    }
}
