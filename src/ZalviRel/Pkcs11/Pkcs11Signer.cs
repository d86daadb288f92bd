using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using ZalviRel.Abstractions;
using ZalviRel.Exceptions;

namespace ZalviRel.Pkcs11;

/// <summary>
/// <see cref="ISigner"/> backed by a PKCS#11 token. Bound to a specific certificate + its hardware private key.
/// Construct via <see cref="Pkcs11Token.CreateSigner"/>.
/// </summary>
internal sealed class Pkcs11Signer : ISigner
{
    private readonly Pkcs11Token _token;
    private readonly Pkcs11Certificate _certificate;

    internal Pkcs11Signer(Pkcs11Token token, Pkcs11Certificate certificate)
    {
        _token = token;
        _certificate = certificate;
    }

    /// <inheritdoc />
    public X509Certificate2 Certificate => _certificate.Certificate;

    /// <inheritdoc />
    public byte[] Sign(byte[] dataToBeSigned, HashAlgorithmName hashAlgorithm)
    {
        ArgumentNullException.ThrowIfNull(dataToBeSigned);
        // A certificate that has no private-key object fails here with a token error before the
        // token is called.
        var privateKey = _certificate.PrivateKeyHandle
                         ?? throw new TokenAccessException("Pkcs11Certificate has no private-key handle.");
        // The token performs the signature with the hardware key, so the key material never passes
        // through this class.
        return _token.Sign(privateKey, dataToBeSigned, hashAlgorithm);
    }
}
