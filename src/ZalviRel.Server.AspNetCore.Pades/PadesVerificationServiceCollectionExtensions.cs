using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using ZalviRel.Server.AspNetCore.Abstractions;

namespace ZalviRel.Server.AspNetCore.Pades;

/// <summary>
/// Extension methods for registering ZalviRel PAdES verification services.
/// </summary>
public static class PadesVerificationServiceCollectionExtensions
{
    /// <summary>
    /// Registers <see cref="PadesVerificationService"/> as the
    /// <see cref="IPadesVerificationService"/> implementation.
    /// </summary>
    public static IServiceCollection AddZalviRelPadesVerification(this IServiceCollection services)
    {
        // Throws at startup on a null collection instead of failing later.
        ArgumentNullException.ThrowIfNull(services);
        // TryAdd leaves any IPadesVerificationService registered earlier in place, so calling this
        // twice or after a custom registration changes nothing.
        services.TryAddSingleton<IPadesVerificationService, PadesVerificationService>();
        return services;
    }
}
