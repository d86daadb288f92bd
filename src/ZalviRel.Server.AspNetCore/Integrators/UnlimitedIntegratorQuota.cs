namespace ZalviRel.Server.AspNetCore.Integrators;

/// <summary>
/// Default monthly-quota implementation: always allow the consumption and
/// report the unlimited sentinel. Hosting environments can substitute their
/// own implementation through <c>AddSingleton&lt;IIntegratorQuota, …&gt;()</c>.
/// </summary>
public sealed class UnlimitedIntegratorQuota : IIntegratorQuota
{
    /// <inheritdoc />
    public Task<IntegratorQuotaResult> TryConsumeAsync(string integratorId, CancellationToken ct = default)
    {
        // With Unlimited status, Used and Quota are 0. A real next-month reset is still
        // supplied so callers always get a usable date.
        return Task.FromResult(new IntegratorQuotaResult(
            IntegratorQuotaStatus.Unlimited,
            Used: 0,
            Quota: 0,
            PeriodResetUtc: IntegratorQuotaPeriod.NextMonthUtc()));
    }
}
