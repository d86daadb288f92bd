/*
 * Supplies one self-signed test certificate, created on first use and shared by every test in the
 * run.
 */
using System.Security.Cryptography.X509Certificates;
using ZalviRel.Certificates;

namespace ZalviRel.Tests;

/// <summary>Test certificates made once per test run.</summary>
public static class TestCertificates
{
    private static readonly Lazy<X509Certificate2> SelfSigned = new(() =>
        SelfSignedCertificateGenerator.Create(new CertificateGenerationOptions("CN=ZalviRel Test Signer")));

    public static X509Certificate2 Signer => SelfSigned.Value;
}
