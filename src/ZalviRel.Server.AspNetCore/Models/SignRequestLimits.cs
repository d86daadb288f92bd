namespace ZalviRel.Server.AspNetCore.Models;

/// <summary>
/// Server-side request-size limits for the signing endpoints.
/// </summary>
public static class SignRequestLimits
{
    /// <summary>
    /// 52428800 bytes = 50 × 1024 × 1024, i.e. 50 MiB.
    /// </summary>
    public const long MaxContentBytes = 52428800L;
}
