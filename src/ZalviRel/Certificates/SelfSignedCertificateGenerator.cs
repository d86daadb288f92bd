using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ZalviRel.Certificates;

/// <summary>
/// Produces self-signed RSA signing certificates for tests and local development.
/// </summary>
public static class SelfSignedCertificateGenerator
{
    /// <summary>
    /// Generates a new RSA key and a matching self-signed X.509 certificate.
    /// </summary>
    /// <param name="options">Generation parameters.</param>
    /// <returns>A certificate carrying its private key, ready for use as a signer.</returns>
    public static X509Certificate2 Create(CertificateGenerationOptions options)
    {
        // Options is required; there is no default set of generation parameters.
        ArgumentNullException.ThrowIfNull(options);

        // Defaulting NotBefore five minutes back keeps the certificate valid on a verifier whose
        // clock runs slightly behind this one.
        DateTimeOffset notBefore = options.NotBefore ?? DateTimeOffset.UtcNow.AddMinutes(-5);
        DateTimeOffset notAfter = options.NotAfter ?? notBefore.AddYears(1);
        // An equal NotAfter and NotBefore is rejected too, because such a certificate would never
        // be valid.
        if (notAfter <= notBefore)
            throw new ArgumentException("NotAfter must be after NotBefore.", nameof(options));

        using RSA key = RSA.Create(options.KeySizeBits);

        var request = new CertificateRequest(
            new X500DistinguishedName(options.SubjectName),
            key,
            options.SignatureHash,
            RSASignaturePadding.Pkcs1);

        // A typical end-entity signing certificate.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(
            certificateAuthority: false, hasPathLengthConstraint: false, pathLengthConstraint: 0, critical: true));
        // Both usages are critical, so a verifier that cannot process them must reject the
        // certificate rather than ignore them.
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.NonRepudiation | X509KeyUsageFlags.DigitalSignature,
            critical: true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, critical: false));

        using X509Certificate2 unbound = request.CreateSelfSigned(notBefore, notAfter);

        // Round-trip through PFX so the private key is exportable in a form the
        // CMS signer can use reliably across platforms.
        return new X509Certificate2(
            unbound.Export(X509ContentType.Pfx),
            (string?)null,
            X509KeyStorageFlags.Exportable | X509KeyStorageFlags.EphemeralKeySet);
    }
}
