using System.Security.Cryptography;
using Microsoft.Extensions.DependencyInjection;
using ZalviRel.Revocation;
using ZalviRel.Server.AspNetCore.Certificates;
using ZalviRel.Server.AspNetCore.Models;
using ZalviRel.Server.Sessions;
using ZalviRel.Timestamping;
using ZalviRel.Validation;

namespace ZalviRel.Server.AspNetCore.Extensions;

/// <summary>Tunables for the standalone signing server (see <see cref="SignServerServiceCollectionExtensions.AddZalviRelServer"/>).</summary>
public sealed class ZalviRelServerOptions
{
    /// <summary>RFC 3161 timestamp authority. When null, no timestamp client is built.</summary>
    public Uri? TimestampAuthorityUri { get; set; }

    /// <summary>Optional HTTP basic-auth username for the timestamp authority.</summary>
    public string? TimestampUsername { get; set; }

    /// <summary>Optional HTTP basic-auth password for the timestamp authority.</summary>
    public string? TimestampPassword { get; set; }

    /// <summary>
    /// HTTP authentication scheme for the timestamp authority. Any value other than
    /// <c>"KamuSM"</c>, <c>"Kamu-SM"</c> or <c>"Tubitak"</c> (including null) uses the standard
    /// RFC 3161 HTTP client with optional basic-auth credentials. Those three use the KamuSM
    /// timestamp client, with a numeric customer id in <see cref="TimestampUsername"/> and the
    /// key in <see cref="TimestampPassword"/>.
    /// </summary>
    public string? TimestampAuthScheme { get; set; }

    /// <summary>
    /// Optional explicit <c>PolicyId</c> (dotted OID string) sent in the timestamp
    /// request. Required by some national-government TSAs (e.g. KamuSM) that reject
    /// requests which let the TSA pick its own policy.
    /// </summary>
    public string? TimestampPolicyOid { get; set; }

    /// <summary>
    /// RFC 3161 <c>messageImprint</c> hash algorithm. One of "SHA256", "SHA384",
    /// "SHA512". When unset, SHA-512 is used for KamuSM and SHA-256 otherwise.
    /// </summary>
    public string? TimestampHashAlgorithm { get; set; }

    /// <summary>
    /// Optional shared secret for callers of the signing endpoints. When <c>null</c>,
    /// those endpoints are open.
    /// </summary>
    public string? ApiKey { get; set; }

    /// <summary>Maximum signing operations per digest. Default 60/min.</summary>
    public int HashRateLimitPerMinute { get; set; } = 60;

    /// <summary>Pending-session idle timeout. Default 5 minutes.</summary>
    public TimeSpan SessionTtl { get; set; } = TimeSpan.FromMinutes(5);
}

/// <summary>DI extensions for registering the ZalviRel.Sign standalone signing server.</summary>
public static class SignServerServiceCollectionExtensions
{
    /// <summary>
    /// Register the ZalviRel.Sign services needed to expose <c>/v1/sign/*</c> and
    /// <c>/v1/certs/list</c>. The server certificates are the PFX files under
    /// <see cref="ServerCertificateOptions.CertsPath"/>.
    /// </summary>
    public static IServiceCollection AddZalviRelServer(
        this IServiceCollection services,
        Action<ZalviRelServerOptions>? configure = null,
        Action<ServerCertificateOptions>? configureCerts = null)
    {
        ZalviRelServerOptions opts = new();
        configure?.Invoke(opts);

        // Certificate options are finalised before the rate limiter below reads
        // DemoSignsPerHourPerIp from them.
        ServerCertificateOptions certOpts = new();
        configureCerts?.Invoke(certOpts);

        services.AddSingleton(certOpts);
        services.AddSingleton<IServerCertificateRegistry, ServerCertificateRegistry>();
        services.AddSingleton(new DemoSignRateLimiter(certOpts.DemoSignsPerHourPerIp));
        services.AddSingleton(opts);

        (ITimestampClient? timestampClient, HashAlgorithmName? timestampAlgorithm) = BuildTimestampClient(opts);

        // The same resolver and collector instances are registered in DI and handed to the sign
        // session, so both share them.
        ICertificateResolver certificateResolver = new HttpCertificateResolver();
        IRevocationCollector revocationCollector = new HttpRevocationCollector(
            new HttpCrlClient(),
            new HttpOcspClient());

        services.AddSingleton(certificateResolver);
        services.AddSingleton(revocationCollector);

        // SessionTtl is passed to both the session and the registry.
        HashOnlySessionRegistry registry = new(
            new HashOnlySignSession(timestampClient, opts.SessionTtl, timestampAlgorithm, certificateResolver, revocationCollector),
            opts.SessionTtl);

        services.AddSingleton(registry);
        return services;
    }

    internal static (ITimestampClient? Client, HashAlgorithmName? Algorithm) BuildTimestampClient(ZalviRelServerOptions opts)
    {
        // With no authority, the hash option is never parsed, so an invalid TimestampHashAlgorithm
        // is ignored rather than rejected.
        if (opts.TimestampAuthorityUri is null)
        {
            return (null, null);
        }

        // The scheme match is case-insensitive and takes the same aliases as SignController; null
        // or any other value selects the plain HTTP client.
        bool isKamuSm = (opts.TimestampAuthScheme ?? "").Trim().ToUpperInvariant() is "KAMUSM" or "KAMU-SM" or "TUBITAK";
        // An explicit algorithm overrides the scheme default. ParseHash runs before the KamuSM
        // credential checks, so a bad hash name is reported first.
        HashAlgorithmName effectiveAlgorithm = ParseHash(opts.TimestampHashAlgorithm)
            ?? (isKamuSm ? HashAlgorithmName.SHA512 : HashAlgorithmName.SHA256);

        if (isKamuSm)
        {
            // A null or non-numeric username fails TryParse and stops startup.
            if (!int.TryParse(opts.TimestampUsername, out int customerId))
            {
                throw new InvalidOperationException(
                    $"{nameof(ZalviRelServerOptions.TimestampAuthScheme)}=KamuSM requires a numeric {nameof(ZalviRelServerOptions.TimestampUsername)} (KamuSM customer id).");
            }

            if (string.IsNullOrEmpty(opts.TimestampPassword))
            {
                throw new InvalidOperationException(
                    $"{nameof(ZalviRelServerOptions.TimestampAuthScheme)}=KamuSM requires {nameof(ZalviRelServerOptions.TimestampPassword)}.");
            }

            // The policy OID is passed unchanged here. Unlike the HTTP path below, an empty string
            // is not turned into null.
            KamuSmTimestampClient kamuClient = new(
                opts.TimestampAuthorityUri,
                customerId,
                opts.TimestampPassword,
                opts.TimestampPolicyOid);
            return (kamuClient, effectiveAlgorithm);
        }

        // Empty strings become null so the client treats them as absent rather than as blank
        // credentials or policy.
        TimestampClientOptions tsOpts = new(opts.TimestampAuthorityUri)
        {
            Username = string.IsNullOrEmpty(opts.TimestampUsername) ? null : opts.TimestampUsername,
            Password = string.IsNullOrEmpty(opts.TimestampPassword) ? null : opts.TimestampPassword,
            PolicyOid = string.IsNullOrEmpty(opts.TimestampPolicyOid) ? null : opts.TimestampPolicyOid,
        };

        HttpTimestampClient client = new(tsOpts);
        return (client, effectiveAlgorithm);
    }

    /// <summary>
    /// Input is trimmed and upper-cased, so " sha384 " is accepted. "SHA-256" throws, and null or
    /// empty means "use the default".
    /// </summary>
    private static HashAlgorithmName? ParseHash(string? raw) => raw?.Trim().ToUpperInvariant() switch
    {
        null or "" => null,
        "SHA256" => HashAlgorithmName.SHA256,
        "SHA384" => HashAlgorithmName.SHA384,
        "SHA512" => HashAlgorithmName.SHA512,
        _ => throw new InvalidOperationException($"Unsupported {nameof(ZalviRelServerOptions.TimestampHashAlgorithm)} '{raw}'. Use SHA256, SHA384, or SHA512."),
    };
}
