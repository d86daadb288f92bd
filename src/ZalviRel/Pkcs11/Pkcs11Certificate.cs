using System.Security.Cryptography.X509Certificates;

using Net.Pkcs11Interop.HighLevelAPI;

namespace ZalviRel.Pkcs11;

/// <summary>
/// A certificate present on a connected PKCS#11 token, paired with the PKCS#11 handle for its private key
/// (if exposed). Stable across re-enumeration via <see cref="PkcsId"/>.
/// </summary>
public sealed class Pkcs11Certificate
{
    /// <summary>
    /// The private-key handle is null when the token does not expose a matching key; signing with
    /// such an entry is refused in the signer.
    /// </summary>
    internal Pkcs11Certificate(
        X509Certificate2 certificate,
        byte[] pkcsId,
        string label,
        IObjectHandle certificateHandle,
        IObjectHandle? privateKeyHandle)
    {
        Certificate = certificate;
        PkcsId = pkcsId;
        Label = label;
        CertificateHandle = certificateHandle;
        PrivateKeyHandle = privateKeyHandle;
    }

    /// <summary>The X.509 certificate (DER-decoded).</summary>
    public X509Certificate2 Certificate { get; }

    /// <summary>PKCS#11 CKA_ID shared by the certificate and its private key.</summary>
    public byte[] PkcsId { get; }

    /// <summary>Human-readable label (CKA_LABEL).</summary>
    public string Label { get; }

    /// <summary>True when the token exposes the matching private-key object — needed to sign.</summary>
    public bool HasPrivateKey => PrivateKeyHandle is not null;

    /// <summary>
    /// Handles belong to the session that enumerated them and are kept internal so callers cannot
    /// use them with another session.
    /// </summary>
    internal IObjectHandle CertificateHandle { get; }
    internal IObjectHandle? PrivateKeyHandle { get; }
}
