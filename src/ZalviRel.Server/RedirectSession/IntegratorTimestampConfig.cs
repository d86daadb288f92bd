using System.Security.Cryptography;

namespace ZalviRel.Server.RedirectSession;

/// <summary>
/// Per-request integrator timestamping, carried on <see cref="RedirectSessionRequest.Timestamp"/>.
/// </summary>
public sealed record IntegratorTimestampConfig(
    string Url,
    string? Username,
    string? Password,
    string? PolicyOid,
    HashAlgorithmName ImprintHash);
