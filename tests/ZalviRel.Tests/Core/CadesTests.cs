/*
 * Tests the CAdES signing and verifying round trip: attached and detached signatures, SHA-512,
 * co-signing, turning off signing time, signing a precomputed hash, an ECDSA key, and bytes that
 * are not CMS. Every test signs with CadesSigner, CadesCoSigner or CadesDigestSigner and checks
 * the result with a fresh CadesVerifier, reading IsValid, Status and the per-signer results. The
 * signer is either TestCertificates.Signer, a certificate generated in the test, or the
 * EcdsaSigner below, which shows how little an ISigner needs to supply.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using ZalviRel.Abstractions;
using ZalviRel.Cades;
using ZalviRel.Certificates;
using ZalviRel.Validation;

namespace ZalviRel.Tests.Core;

public class CadesTests
{
    /// <summary>
    /// These are the exact bytes every test signs, so the tamper test can find them again inside
    /// the encoded CMS.
    /// </summary>
    private static readonly byte[] Content = Encoding.UTF8.GetBytes("ZalviRel CAdES test content");

    [Fact]
    public void Attached_bes_verifies_and_tampered_content_does_not()
    {
        var cms = new CadesSigner().Sign(Content, TestCertificates.Signer);

        var result = new CadesVerifier().Verify(cms);

        Assert.True(result.IsValid, result.ErrorMessage);
        Assert.Equal(ValidationStatus.Valid, result.Status);
        var signer = Assert.Single(result.Signers);
        Assert.True(signer.SigningCertificateReferenceValid);
        Assert.Equal(TestCertificates.Signer.Thumbprint, signer.SignerCertificate.Thumbprint);

        // The embedded content is the last OCTET STRING's value: change one of its bytes.
        var tampered = (byte[])cms.Clone();
        // IndexOf returns the first place the whole content appears. If it were not found, the -1
        // index would throw instead of failing an assertion.
        var at = tampered.AsSpan().IndexOf(Content);
        // XOR with 0x01 flips only the lowest bit, so 'Z' (0x5A) becomes '[' (0x5B). The message
        // digest no longer matches, but the structure still parses.
        tampered[at] ^= 0x01;
        Assert.False(new CadesVerifier().Verify(tampered).IsValid);
    }

    [Fact]
    public void Detached_bes_verifies_only_against_its_content()
    {
        // Detached mode leaves the content out of the CMS, so every check of this signature has to
        // be given the content.
        var cms = new CadesSigner(new CadesSignerOptions { Detached = true }).Sign(Content, TestCertificates.Signer);

        Assert.True(new CadesVerifier().Verify(cms, Content).IsValid);
        var changed = new CadesVerifier().Verify(cms, Encoding.UTF8.GetBytes("changed content"));
        Assert.False(changed.IsValid);
        // The signature itself is sound; only the supplied content differs, so the status is
        // ContentMismatch rather than a generic failure.
        Assert.Equal(ValidationStatus.ContentMismatch, changed.Status);
    }

    [Fact]
    public void Generated_certificate_signs_with_sha512()
    {
        using var cert = SelfSignedCertificateGenerator.Create(
            new CertificateGenerationOptions("CN=Generated") { KeySizeBits = 3072 });
        Assert.True(cert.HasPrivateKey);

        // The verifier reports the digest it reads from the signer info, so this checks that the
        // option reaches the encoded signature.
        var cms = new CadesSigner(new CadesSignerOptions { DigestAlgorithm = HashAlgorithmName.SHA512 }).Sign(Content, cert);

        var signer = Assert.Single(new CadesVerifier().Verify(cms).Signers);
        Assert.True(signer.SignatureValid);
        Assert.Equal(HashAlgorithmName.SHA512, signer.DigestAlgorithm);
    }

    [Fact]
    public void Co_signed_cms_verifies_both_signers()
    {
        using var second = SelfSignedCertificateGenerator.Create(new CertificateGenerationOptions("CN=Second Signer"));
        var cms = new CadesSigner().Sign(Content, TestCertificates.Signer);

        // CoSign adds a signer to an existing CMS instead of wrapping it, so one Verify call
        // reports both signers.
        var coSigned = new CadesCoSigner().CoSign(cms, second);

        var result = new CadesVerifier().Verify(coSigned);
        Assert.True(result.IsValid, result.ErrorMessage);
        Assert.Equal(2, result.Signers.Count);
        Assert.All(result.Signers, s => Assert.True(s.SignatureValid && s.MessageDigestValid));
    }

    [Fact]
    public void Signing_time_is_left_out_of_sign_and_co_sign_when_switched_off()
    {
        var options = new CadesSignerOptions { IncludeSigningTime = false };
        var cms = new CadesSigner(options).Sign(Content, TestCertificates.Signer);

        // The same options go to the co-signer, so neither of the two signer infos may carry a
        // signing time.
        var result = new CadesVerifier().Verify(new CadesCoSigner(options).CoSign(cms, TestCertificates.Signer));

        Assert.True(result.IsValid, result.ErrorMessage);
        Assert.Equal(2, result.Signers.Count);
        Assert.All(result.Signers, s => Assert.Null(s.SigningTime));
    }

    [Fact]
    public void Hash_only_signature_verifies_against_original_content()
    {
        // Only the SHA-256 digest reaches the signer. Verifying against Content passes only if the
        // verifier recomputes the same digest from the content.
        var digest = SHA256.HashData(Content);
        var signer = new CadesDigestSigner();

        var cms = signer.Sign(digest, new X509CertificateSigner(TestCertificates.Signer));

        var result = new CadesVerifier().Verify(cms, Content);
        Assert.True(result.IsValid, result.ErrorMessage);
    }

    [Fact]
    public void Elliptic_curve_signer_gives_cms_that_verifies()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var cert = new CertificateRequest("CN=ZalviRel EC Signer", key, HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(1));
        // EcdsaSigner is the only signer here that does not use X509CertificateSigner, so both the
        // hash-only path and the attached path are tested with an EC key.
        var signer = new EcdsaSigner(cert, key);

        var hashOnly = new CadesDigestSigner().Sign(SHA256.HashData(Content), signer);
        var attached = new CadesSigner().Sign(Content, signer);

        Assert.True(new CadesVerifier().Verify(hashOnly, Content).IsValid);
        Assert.True(new CadesVerifier().Verify(attached).IsValid);
    }

    [Fact]
    public void Random_bytes_are_reported_malformed()
    {
        // 200 random bytes are almost surely not valid DER. The verifier must report Malformed
        // with a message instead of throwing.
        var result = new CadesVerifier().Verify(RandomNumberGenerator.GetBytes(200));

        Assert.False(result.IsValid);
        Assert.Equal(ValidationStatus.Malformed, result.Status);
        Assert.False(string.IsNullOrEmpty(result.ErrorMessage));
    }

    /// <summary>
    /// Minimal ISigner around a certificate and a separate ECDsa key. It hashes and signs in one
    /// call and returns the DER SEQUENCE of r and s that CMS expects, not .NET's default
    /// fixed-length IEEE P1363 form.
    /// </summary>
    private sealed class EcdsaSigner(X509Certificate2 certificate, ECDsa key) : ISigner
    {
        public X509Certificate2 Certificate => certificate;

        public byte[] Sign(byte[] dataToBeSigned, HashAlgorithmName hashAlgorithm) =>
            key.SignData(dataToBeSigned, hashAlgorithm, DSASignatureFormat.Rfc3279DerSequence);
    }
}
