namespace ZalviRel.Server.AspNetCore.Models;

/// <summary>
/// Limits for server-side verification requests.
/// </summary>
public static class VerifyRequestLimits
{
    /// <summary>
    /// 52428800 bytes = 50 × 1024 × 1024, i.e. 50 MiB.
    /// </summary>
    public const long MaxContentBytes = 52428800L;
}
