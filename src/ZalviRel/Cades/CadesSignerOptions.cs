/*
 * Immutable CAdES signer settings; init-only properties let callers override defaults through
 * object initializers or with-expressions, leaving unset ones unchanged.
 */
namespace ZalviRel.Cades
{
    using System.Security.Cryptography;



    public sealed record CadesSignerOptions
    {
        /// <summary>
        /// SHA-256 and the BES profile apply unless overridden.
        /// </summary>
        public HashAlgorithmName DigestAlgorithm { get; init; } = HashAlgorithmName.SHA256;
        public CadesProfile Profile { get; init; } = CadesProfile.Bes;
        public bool Detached { get; init; } = false;
        public bool IncludeExtraCertificates { get; init; } = true;
        public bool IncludeSigningTime { get; init; } = true;
    }

}
