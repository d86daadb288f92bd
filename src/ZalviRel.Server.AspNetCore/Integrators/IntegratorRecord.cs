/*
 * Immutable records describing an integrator's credentials, HMAC secret, callback and redirect
 * domain allowlists and optional timestamp settings, plus the outcome of a quota check.
 */
using ZalviRel.Server.RedirectSession;

namespace ZalviRel.Server.AspNetCore.Integrators;

/// <summary>
/// Generated equality compares the byte array and lists by reference, not by contents; Tsa is null
/// when omitted.
/// </summary>
public sealed record IntegratorRecord(
    string IntegratorId,
    string Name,
    string ApiKey,
    byte[] HmacSecret,
    IReadOnlyList<string> CallbackDomainAllow,
    IReadOnlyList<string> RedirectDomainAllow,
    IntegratorTimestampConfig? Tsa = null);

/// <summary>Result of a quota check.</summary>
public sealed record IntegratorQuotaResult(
    IntegratorQuotaStatus Status,
    int Used,
    int Quota,
    DateTimeOffset PeriodResetUtc);
