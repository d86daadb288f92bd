using System.Security.Cryptography.X509Certificates;
using ZalviRel.Abstractions;
using ZalviRel.Internal;
using Org.BouncyCastle.Cms;

namespace ZalviRel.Cades;

/// <summary>
/// Produces CAdES signatures. It supports CAdES-BES only.
/// </summary>
public sealed class CadesSigner
{
    /// <summary>
    /// Set once in the constructor; its Profile is always Bes, so every Sign call builds CAdES-BES
    /// only.
    /// </summary>
    private readonly CadesSignerOptions _options;

    public CadesSigner() : this(new CadesSignerOptions()) { }

    public CadesSigner(CadesSignerOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Rejecting other profiles here means a signer can never exist that silently produces a
        // weaker profile than was asked for.
        if (options.Profile != CadesProfile.Bes)
            throw new NotSupportedException(
                $"CAdES profile '{options.Profile}' is not implemented. CadesSigner supports CAdES-BES only.");
        _options = options;
    }

    /// <summary>
    /// Produces a CAdES-BES SignedData, DER-encoded, with the content embedded; with
    /// <see cref="CadesSignerOptions.Detached"/> the content is left out and the caller keeps it.
    /// </summary>
    public byte[] Sign(byte[] content, X509Certificate2 signerCertificate)
        => Sign(content, signerCertificate, Array.Empty<X509Certificate2>());

    /// <summary>
    /// Same as <see cref="Sign(byte[], X509Certificate2)"/>, but embeds <paramref name="extraCertificates"/>
    /// (intermediate CAs, ICP-Brasil certificate chains) in the SignedData certificate pool.
    /// </summary>
    public byte[] Sign(byte[] content, X509Certificate2 signerCertificate, IEnumerable<X509Certificate2> extraCertificates)
        => Sign(content, new X509CertificateSigner(signerCertificate), extraCertificates);

    /// <summary>
    /// Signs <paramref name="content"/> with a custom <see cref="ISigner"/> (e.g., a HSM-backed signer).
    /// </summary>
    public byte[] Sign(byte[] content, ISigner signer)
        => Sign(content, signer, Array.Empty<X509Certificate2>());

    public byte[] Sign(byte[] content, ISigner signer, IEnumerable<X509Certificate2> extraCertificates)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(signer);
        ArgumentNullException.ThrowIfNull(extraCertificates);

        // The signing certificate is always put in the certificate pool, whether or not extra
        // certificates are included, so a verifier can find it by SignerID.
        var bcSigningCert = BouncyCastleInterop.ToBcCertificate(signer.Certificate);

        // The signed attributes are built from the signer's certificate so that the
        // signing-certificate-v2 binding matches the key that actually signs.
        var signedAttrsGenerator = CadesBesBuilder.CreateSignedAttributesGenerator(signer.Certificate, _options);

        var signatureFactory = new SignerSignatureFactory(signer, _options.DigestAlgorithm);

        var signerInfoGenerator = new SignerInfoGeneratorBuilder()
            .WithSignedAttributeGenerator(signedAttrsGenerator)
            .Build(signatureFactory, bcSigningCert);

        var generator = new CmsSignedDataGenerator();
        generator.AddSignerInfoGenerator(signerInfoGenerator);

        var chain = new List<Org.BouncyCastle.X509.X509Certificate> { bcSigningCert };
        // When IncludeExtraCertificates is off the extra certificates are dropped, though the
        // argument is still null-checked.
        if (_options.IncludeExtraCertificates)
            chain.AddRange(extraCertificates.Select(BouncyCastleInterop.ToBcCertificate));
        generator.AddCertificates(Org.BouncyCastle.Utilities.Collections.CollectionUtilities.CreateStore(chain));

        var payload = new CmsProcessableByteArray(content);
        // Detached output carries no eContent, so the caller must keep the content and pass it to
        // the verifier.
        var signed = generator.Generate(payload, encapsulate: !_options.Detached);
        return signed.GetEncoded("DER");
    }
}
