using System.Security.Cryptography;
using Microsoft.Extensions.DependencyInjection;
using ZalviRel.Server.AspNetCore.Integrators;
using ZalviRel.Server.AspNetCore.Models;
using ZalviRel.Server.AspNetCore.RateLimiting;
using ZalviRel.Server.RedirectSession;

namespace ZalviRel.Server.AspNetCore.Extensions;

/// <summary>
/// Service-registration helper for the redirect-mode wiring. Layered
/// alongside <see cref="SignServerServiceCollectionExtensions.AddZalviRelServer"/>,
/// whose <see cref="HashOnlySessionRegistry"/> it resolves.
/// </summary>
public static class RedirectSignServiceCollectionExtensions
{
    /// <summary>
    /// Register the redirect-mode services:
    /// <list type="bullet">
    /// <item><description><see cref="IIntegratorRegistry"/> snapshot baked from
    /// the configured integrator list.</description></item>
    /// <item><description>An unlimited <see cref="IIntegratorQuota"/>.</description></item>
    /// <item><description><see cref="RedirectSignRateLimiter"/> and
    /// <see cref="RedirectSignResultRateLimiter"/> singletons with the
    /// configured hourly budgets.</description></item>
    /// <item><description><see cref="RedirectSignSessionOptions"/> and a
    /// <see cref="RedirectSignSession"/> singleton wired to the session of the
    /// registered <see cref="HashOnlySessionRegistry"/>.</description></item>
    /// </list>
    /// </summary>
    public static IServiceCollection AddZalviRelRedirectSession(
        this IServiceCollection services,
        Action<RedirectSignOptions>? configure = null)
    {
        RedirectSignOptions opts = new();
        configure?.Invoke(opts);

        // The registry is built eagerly, so invalid secrets or keys throw during service
        // registration. Later edits to opts.Integrators are not seen.
        IIntegratorRegistry registry = new InMemoryIntegratorRegistry(opts.Integrators);
        // The variable's static type makes this register under IIntegratorRegistry, not the
        // concrete class.
        services.AddSingleton(registry);

        // Default unlimited quota.
        services.AddSingleton<IIntegratorQuota, UnlimitedIntegratorQuota>();

        // Zero or negative budgets fall back to 120 and 600 per hour.
        services.AddSingleton(new RedirectSignRateLimiter(opts.RateLimitPerHour > 0 ? opts.RateLimitPerHour : 120));
        services.AddSingleton(new RedirectSignResultRateLimiter(opts.ResultRateLimitPerHour > 0 ? opts.ResultRateLimitPerHour : 600));

        // For retention, only negative values are replaced; 0 is passed through.
        RedirectSignSessionOptions sessionOptions = new()
        {
            SessionBaseUrl = opts.SessionBaseUrl,
            DefaultTtlMinutes = opts.DefaultTtlMinutes,
            MaxTtlMinutes = opts.MaxTtlMinutes,
            AllowedCallbackDomains = opts.AllowedCallbackDomains,
            ResultRetentionMinutes = opts.ResultRetentionMinutes >= 0 ? opts.ResultRetentionMinutes : 30,
        };
        services.AddSingleton(sessionOptions);

        // Generate a fresh id-secret when the host did not supply one. The
        // secret is process-bound.
        byte[]? idSecret = opts.SessionIdSecret is { Length: >= 16 }
            ? opts.SessionIdSecret
            : RandomNumberGenerator.GetBytes(32);

        // Per-integrator TSA clients, built once per configuration and disposed with the container.
        services.AddSingleton<IntegratorTimestampClientCache>();

        // Copied out of opts so the factory does not capture the whole options object.
        HttpClient? callbackHttp = opts.CallbackHttpClient;
        // This is deferred to first resolution because HashOnlySessionRegistry comes from
        // AddZalviRelServer. Without that registration, GetRequiredService throws.
        services.AddSingleton<IRedirectSignSession>(sp =>
        {
            HashOnlySessionRegistry signRegistry = sp.GetRequiredService<HashOnlySessionRegistry>();
            return new RedirectSignSession(
                signRegistry.Session,
                sessionOptions,
                idSecret,
                callbackHttp,
                sp.GetRequiredService<IntegratorTimestampClientCache>());
        });

        return services;
    }
}
