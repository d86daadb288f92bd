/*
 * Positional record holding a session id, the bytes to sign and their hash algorithm, with both
 * flags defaulting to false.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ZalviRel.Timestamping;

namespace ZalviRel.Server.Abstractions;

/// <summary>
/// Record equality compares DataToSign by array reference, not by byte contents.
/// </summary>
public sealed record HashOnlyPrepareResult(
    string SessionId,
    byte[] DataToSign,
    HashAlgorithmName Algorithm,
    bool Timestamped = false,
    bool LongTerm = false
);
