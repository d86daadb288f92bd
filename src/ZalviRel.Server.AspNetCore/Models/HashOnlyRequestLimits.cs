namespace ZalviRel.Server.AspNetCore.Models;

/// <summary>
/// Constants for the hash-only signature path.
/// </summary>
public static class HashOnlyRequestLimits
{
    /// <summary>
    /// 52428800 bytes = 50 × 1024 × 1024, i.e. 50 MiB.
    /// </summary>
    public const long MaxContentBytes = 52428800L;
}
