using System.Security.Cryptography;
using ZalviRel;
using ZalviRel.Timestamping;

namespace ZalviRel.Server.Abstractions;

/// <summary>
/// Timestamp client paired with the hash algorithm used for its imprint.
/// </summary>
public sealed record HashOnlyTimestampOverride(ITimestampClient Client, HashAlgorithmName ImprintHash);
