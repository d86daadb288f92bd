namespace ZalviRel.Server.AspNetCore.Models;

/// <summary>
/// Signature flavour produced by the hash-signing path.
/// </summary>
internal enum HashSignProfile
{
    /// <summary>CAdES-BES.</summary>
    CadesBes = 0,

    /// <summary>CAdES-T (signature with a timestamp token).</summary>
    CadesT = 1,

    /// <summary>CAdES-X-Long.</summary>
    CadesEsxLong = 2,

    /// <summary>XAdES basic signature.</summary>
    XadesBb = 3,

    /// <summary>XAdES-X-L.</summary>
    XadesEsxLong = 4,
}
