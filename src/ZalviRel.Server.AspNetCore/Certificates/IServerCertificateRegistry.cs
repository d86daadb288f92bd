using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace ZalviRel.Server.AspNetCore.Certificates;

/// <summary>
/// Catalogue of server-side signing certificates. Each entry is identified by a client-facing
/// alias and resolves to a live <see cref="X509Certificate2"/> instance including its private key.
/// </summary>
public interface IServerCertificateRegistry
{
    /// <summary>Certificates available for signing, ordered by alias.</summary>
    IReadOnlyList<ServerCertificateInfo> ListAvailable();

    /// <summary>
    /// Resolves the certificate bound to <paramref name="alias"/>; if <paramref name="alias"/> is
    /// null or whitespace, falls back to <see cref="DefaultAlias"/>. Returns <c>null</c> when nothing
    /// matches.
    /// </summary>
    X509Certificate2? TryResolve(string? alias);

    /// <summary>Effective default alias, or <c>null</c> if none could be resolved.</summary>
    string? DefaultAlias { get; }
}
