using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using ZalviRel.Abstractions;
using ZalviRel.Exceptions;

namespace ZalviRel.Pkcs11;

/// <summary>
/// An open session on a PKCS#11 token. Dispose it to log out and close the session.
/// Signing operations on the session are serialized with a lock.
/// </summary>
public sealed class Pkcs11Token : IDisposable
{
    private readonly ISession _session;
    private readonly Pkcs11InteropFactories _factories;
    private bool _disposed;
    /// <summary>
    /// A PKCS#11 session runs one signing operation at a time, so concurrent Sign calls on this
    /// token must not interleave.
    /// </summary>
    private readonly object _signLock = new();

    internal Pkcs11Token(
        ISession session,
        Pkcs11TokenInfo info,
        Pkcs11InteropFactories factories)
    {
        _session = session;
        _factories = factories;
        TokenInfo = info;
    }

    public Pkcs11TokenInfo TokenInfo { get; }

    /// <summary>
    /// Returns the certificate objects on the token, each paired (when one can be
    /// found) with its corresponding private key handle.
    /// </summary>
    public IReadOnlyList<Pkcs11Certificate> GetCertificates()
    {
        ThrowIfDisposed();

        // Only X.509 certificate objects match; certificates of other types on the token are not
        // listed.
        var certFinder = new List<IObjectAttribute>
        {
            _factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
            _factories.ObjectAttributeFactory.Create(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509),
        };

        var handles = _session.FindAllObjects(certFinder);
        var results = new List<Pkcs11Certificate>(handles.Count);

        foreach (var handle in handles)
        {
            // The attributes come back in the order requested, and the indices below depend on
            // that order.
            var attrs = _session.GetAttributeValue(
                handle,
                new List<CKA>
                {
                    CKA.CKA_VALUE,     // DER
                    CKA.CKA_ID,
                    CKA.CKA_LABEL,
                });

            byte[] der = attrs[0].GetValueAsByteArray();
            byte[] ckaId = attrs[1].GetValueAsByteArray();
            string label = attrs[2].GetValueAsString();

            X509Certificate2 cert;
            // One malformed certificate object fails the whole listing instead of being skipped.
            try
            {
                cert = new X509Certificate2(der);
            }
            catch (Exception ex)
            {
                throw new TokenAccessException("Certificate object on token is not valid DER.", ex);
            }

            // Null when no private key shares the CKA_ID; the certificate is still listed but
            // cannot be passed to CreateSigner.
            IObjectHandle? privKeyHandle = FindMatchingPrivateKeyHandle(ckaId);

            results.Add(new Pkcs11Certificate(cert, ckaId, label, handle, privKeyHandle));
        }

        return results;
    }

    /// <summary>
    /// Creates an ISigner bound to a specific certificate's private key on this
    /// token (by matching CKA_ID).
    /// </summary>
    public ISigner CreateSigner(Pkcs11Certificate certificate)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(certificate);

        // Rejected here so a signer is never created for a certificate the token cannot sign with.
        if (certificate.PrivateKeyHandle is null)
        {
            throw new TokenAccessException(
                "The supplied certificate has no corresponding private key on the token.");
        }

        return new Pkcs11Signer(this, certificate);
    }

    /// <summary>
    /// Data is the full message, not a digest, because both paths below hash it before the RSA
    /// operation.
    /// </summary>
    internal byte[] Sign(IObjectHandle privateKeyHandle, byte[] data, HashAlgorithmName hash)
    {
        ThrowIfDisposed();

        // The CKM_SHA*_RSA_PKCS mechanisms hash on the token; the DigestInfo prefix
        // is kept for the raw CKM_RSA_PKCS fallback below.
        (CKM mechanism, byte[] digestInfoPrefix) = hash.Name switch
        {
            "SHA256" => (CKM.CKM_SHA256_RSA_PKCS, DigestInfoPrefix.Sha256),
            "SHA384" => (CKM.CKM_SHA384_RSA_PKCS, DigestInfoPrefix.Sha384),
            "SHA512" => (CKM.CKM_SHA512_RSA_PKCS, DigestInfoPrefix.Sha512),
            _ => throw new TokenAccessException(
                $"Unsupported hash algorithm for PKCS#11 signing: {hash.Name}"),
        };

        // The lock also covers the fallback, so its second Sign call cannot interleave with
        // another thread's.
        lock (_signLock)
        {
            try
            {
                var mech = _factories.MechanismFactory.Create(mechanism);
                return _session.Sign(mech, privateKeyHandle, data);
            }
            catch (Pkcs11Exception ex) when (IsMechanismUnsupported(ex))
            {
                // Middleware that only supports raw CKM_RSA_PKCS expects the caller
                // to hash the data and wrap the digest in a DigestInfo.
                byte[] digest = HashData(data, hash);
                // For SHA-256, the 19-byte prefix plus a 32-byte digest gives a 51-byte payload;
                // SHA-384 gives 67 and SHA-512 gives 83.
                byte[] digestInfo = new byte[digestInfoPrefix.Length + digest.Length];
                Buffer.BlockCopy(digestInfoPrefix, 0, digestInfo, 0, digestInfoPrefix.Length);
                Buffer.BlockCopy(digest, 0, digestInfo, digestInfoPrefix.Length, digest.Length);

                try
                {
                    var fallbackMech = _factories.MechanismFactory.Create(CKM.CKM_RSA_PKCS);
                    return _session.Sign(fallbackMech, privateKeyHandle, digestInfo);
                }
                catch (Pkcs11Exception fallbackEx)
                {
                    // A failure here is wrapped in this catch clause; the sibling catch below does
                    // not see exceptions thrown from this one.
                    throw new TokenAccessException(
                        $"Token signing operation failed: {fallbackEx.Message}",
                        fallbackEx);
                }
            }
            catch (Pkcs11Exception ex)
            {
                throw new TokenAccessException($"Token signing operation failed: {ex.Message}", ex);
            }
        }
    }

    /// <summary>
    /// Return values with which middleware refuses the combined SHA-n RSA mechanisms.
    /// </summary>
    private static bool IsMechanismUnsupported(Pkcs11Exception ex) =>
        ex.RV == CKR.CKR_MECHANISM_INVALID
        || ex.RV == CKR.CKR_MECHANISM_PARAM_INVALID
        || ex.RV == CKR.CKR_FUNCTION_NOT_SUPPORTED
        || ex.RV == CKR.CKR_KEY_FUNCTION_NOT_PERMITTED;

    /// <summary>
    /// Accepts the same hash names as Sign, which has already rejected any others before this is
    /// reached.
    /// </summary>
    private static byte[] HashData(byte[] data, HashAlgorithmName hash) => hash.Name switch
    {
        "SHA256" => SHA256.HashData(data),
        "SHA384" => SHA384.HashData(data),
        "SHA512" => SHA512.HashData(data),
        _ => throw new TokenAccessException(
            $"Unsupported hash algorithm for PKCS#11 signing: {hash.Name}"),
    };

    private IObjectHandle? FindMatchingPrivateKeyHandle(byte[] ckaId)
    {
        // A certificate without a CKA_ID is never paired with a key, rather than being matched
        // against keys that also lack one.
        if (ckaId.Length == 0)
        {
            return null;
        }

        var keyFinder = new List<IObjectAttribute>
        {
            _factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
            _factories.ObjectAttributeFactory.Create(CKA.CKA_ID, ckaId),
        };

        // If several private keys share the CKA_ID, the first one the token returns is used.
        return _session.FindAllObjects(keyFinder).FirstOrDefault();
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set before teardown, so a second Dispose returns early even if this one
        // throws.
        _disposed = true;

        try
        {
            _session.Logout();
        }
        catch
        {
            // Swallow: a session that was never logged into (read-only
            // certificate browsing) cannot log out, and dispose must never
            // fail on the teardown path.
        }

        // Outside the try, so a failure to close the session still reaches the caller.
        _session.Dispose();
    }

    /// <summary>
    /// DER prefix of a DigestInfo around a raw digest
    /// (AlgorithmIdentifier { hashOid, NULL } then OCTET STRING): the caller
    /// appends the digest bytes to form the CKM_RSA_PKCS payload.
    /// </summary>
    private static class DigestInfoPrefix
    {
        // Valid only for the SHA-256/384/512 OIDs and digest lengths.
        public static readonly byte[] Sha256 =
        {
            0x30, 0x31, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01, 0x05, 0x00, 0x04, 0x20,
        };
        public static readonly byte[] Sha384 =
        {
            0x30, 0x41, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x02, 0x05, 0x00, 0x04, 0x30,
        };
        public static readonly byte[] Sha512 =
        {
            0x30, 0x51, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x03, 0x05, 0x00, 0x04, 0x40,
        };
    }
}
