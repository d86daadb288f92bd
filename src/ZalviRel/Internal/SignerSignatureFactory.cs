using System.Security.Cryptography;

using ISigner = ZalviRel.Abstractions.ISigner;
using ZalviRel.Exceptions;

using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;

namespace ZalviRel.Internal;

/// <summary>
/// Bridges the library <see cref="ISigner"/> abstraction to BouncyCastle's <see cref="ISignatureFactory"/>
/// so the HSM (or any external signer) can participate in CMS/PKCS#7 signing for PAdES.
///
/// Because many HSMs only support one-shot signing, we buffer the TBS stream and ask the signer once.
/// </summary>
internal sealed class SignerSignatureFactory : ISignatureFactory
{
    private readonly ISigner _signer;
    private readonly HashAlgorithmName _hash;
    private readonly AlgorithmIdentifier _algorithmIdentifier;

    public SignerSignatureFactory(ISigner signer, HashAlgorithmName hash)
    {
        ArgumentNullException.ThrowIfNull(signer);
        _signer = signer;
        _hash = hash;
        // Parameters are DER NULL, as PKCS#1 v1.5 RSA with SHA identifiers expect. The signer must
        // therefore produce RSA PKCS#1 v1.5 signatures for the declared OID to hold, or ECDSA ones
        // when the certificate holds an elliptic-curve key and ecdsa-with-SHA* is declared.
        _algorithmIdentifier = BouncyCastleInterop.GetEcdsaSignatureAlgorithm(signer.Certificate, hash)
            ?? new AlgorithmIdentifier(
                new DerObjectIdentifier(GetSignatureAlgorithmOid(hash)),
                DerNull.Instance);
    }

    public object AlgorithmDetails => _algorithmIdentifier;

    /// <summary>
    /// Each call gets a fresh buffer, so separate signings never share data.
    /// </summary>
    public IStreamCalculator<IBlockResult> CreateCalculator() => new BufferedSignerCalculator(_signer, _hash);

    private static string GetSignatureAlgorithmOid(HashAlgorithmName hash) => hash.Name switch
    {
        "SHA256" => "1.2.840.113549.1.1.11",
        "SHA384" => "1.2.840.113549.1.1.12",
        "SHA512" => "1.2.840.113549.1.1.13",
        _ => throw new SignApiException($"Unsupported hash algorithm: {hash.Name}"),
    };

    private sealed class BufferedSignerCalculator : IStreamCalculator<IBlockResult>
    {
        private readonly ISigner _signer;
        private readonly HashAlgorithmName _hash;
        private readonly MemoryStream _buffer;

        public BufferedSignerCalculator(ISigner signer, HashAlgorithmName hash)
        {
            _signer = signer;
            _hash = hash;
            _buffer = new MemoryStream();
        }

        public Stream Stream => _buffer;

        /// <summary>
        /// Hands the whole buffered to-be-signed bytes to the signer, not a digest; the signer is
        /// expected to hash with _hash itself.
        /// </summary>
        public IBlockResult GetResult()
        {
            var data = _buffer.ToArray();
            var signature = _signer.Sign(data, _hash);
            return new SignatureBlockResult(signature);
        }
    }

    private sealed class SignatureBlockResult : IBlockResult
    {
        private readonly byte[] _signature;

        public SignatureBlockResult(byte[] signature) => _signature = signature;

        /// <summary>
        /// Copies without a bounds check; destination must have room for GetMaxResultLength bytes
        /// from offset.
        /// </summary>
        public int Collect(byte[] destination, int offset)
        {
            Array.Copy(_signature, 0, destination, offset, _signature.Length);
            return _signature.Length;
        }

        public byte[] Collect()
        {
            // Returns a copy so callers cannot alter the stored signature.
            return (byte[])_signature.Clone();
        }

        public int Collect(Span<byte> destination)
        {
            _signature.AsSpan().CopyTo(destination);
            return _signature.Length;
        }

        public int GetMaxResultLength() => _signature.Length;
    }
}
