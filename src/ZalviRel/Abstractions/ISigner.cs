using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ZalviRel.Abstractions;

/// <summary>
/// Produces an RSA PKCS#1 v1.5 signature over the whole to-be-signed octets (not a digest), or for
/// a certificate with an elliptic-curve key an ECDSA signature (DER SEQUENCE of r and s, as CMS
/// carries it); the signer hashes them itself with the given algorithm. The key may live in
/// software or in a token.
/// </summary>
public interface ISigner
{
    X509Certificate2 Certificate { get; }

    byte[] Sign(byte[] dataToBeSigned, HashAlgorithmName hashAlgorithm);
}
