using System.Collections.Concurrent;

namespace ZalviRel.Server.AspNetCore.Integrators;

/// <summary>
/// Per-integrator call quota enforcement.
/// </summary>
public interface IIntegratorQuota
{
    /// <summary>
    /// Records a single API call against the integrator's quota and returns one of:
    /// <list type="bullet">
    /// <item><description><c>Allowed</c>: under quota.</description></item>
    /// <item><description><c>Exceeded</c>: quota hit; caller should return HTTP 429.</description></item>
    /// <item><description><c>Unlimited</c>: no quota configured.</description></item>
    /// </list>
    /// </summary>
    Task<IntegratorQuotaResult> TryConsumeAsync(string integratorId, CancellationToken ct = default);
}

/// <summary>Outcome of <see cref="IIntegratorQuota.TryConsumeAsync"/>.</summary>
public enum IntegratorQuotaStatus
{
    /// <summary>Under quota; the request may proceed.</summary>
    Allowed,

    /// <summary>Quota hit; the request should be rejected with HTTP 429.</summary>
    Exceeded,

    /// <summary>No quota configured; the request may proceed.</summary>
    Unlimited,
}
