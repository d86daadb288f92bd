using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ZalviRel.Abstractions;

/// <summary>
/// Adapts an already-loaded <see cref="X509Certificate2"/> that holds its RSA private key to the
/// <see cref="ISigner"/> contract.
/// </summary>
public sealed class X509CertificateSigner(X509Certificate2 certificate) : ISigner
{
    public X509Certificate2 Certificate => certificate;

    public byte[] Sign(byte[] dataToBeSigned, HashAlgorithmName hashAlgorithm)
    {
        // A fresh RSA handle is fetched and disposed on every call. Disposing it does not
        // dispose the wrapped certificate.
        using var rsa = certificate.GetRSAPrivateKey()
            ?? throw new InvalidOperationException("Certificate has no RSA private key.");
        // PKCS#1 v1.5 padding matches the sha*WithRSAEncryption and rsa-shaNNN identifiers the
        // CMS and XML signers declare.
        return rsa.SignData(dataToBeSigned, hashAlgorithm, RSASignaturePadding.Pkcs1);
    }
}
