/*
 * Caches timestamp clients per integrator TSA configuration, so configurations with the same
 * fingerprint share one client. Resolve builds a key, creates the client lazily through the
 * injected or default factory, and wraps it with the config's imprint hash in a new
 * HashOnlyTimestampOverride on each call. Dispose disposes only the clients that were actually
 * created, then empties the cache.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using ZalviRel.Server.Abstractions;
using ZalviRel.Timestamping;

namespace ZalviRel.Server.RedirectSession;

/// <summary>
/// Entegratör TSA yapılandırması başına <see cref="ITimestampClient"/> önbelleği.
/// Aynı yapılandırma (URL + kimlik + politika + özet) için istemci yaratılır + ömrü boyunca
/// yeniden kullanılır. Anahtar: parolanın DEĞİL yalnızca SHA-256 parmak izi.
/// KamuSm olmayan istemciler HTTP sağlayıcısı ile üretilir.
/// </summary>
public sealed class IntegratorTimestampClientCache : IDisposable
{
    private const string KamuSmHostSuffix = "kamusm.gov.tr";

    /// <summary>
    /// GetOrAdd may build several Lazy wrappers in a race, but only the stored one is evaluated, so
    /// the factory runs once per key.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<ITimestampClient>> _clients = new(StringComparer.Ordinal);
    private readonly Func<IntegratorTimestampConfig, ITimestampClient> _factory;
    private bool _disposed;

    /// <summary>
    /// A null factory falls back to DefaultFactory.
    /// </summary>
    public IntegratorTimestampClientCache(Func<IntegratorTimestampConfig, ITimestampClient>? factory = null)
    {
        _factory = factory ?? DefaultFactory;
    }

    public HashOnlyTimestampOverride Resolve(IntegratorTimestampConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        if (_disposed) throw new ObjectDisposedException(nameof(IntegratorTimestampClientCache));
        var key = Fingerprint(config);
        // The closure captures the first caller's config. Later configs with an equal fingerprint
        // reuse that client.
        var lazy = _clients.GetOrAdd(key, _ => new Lazy<ITimestampClient>(() => _factory(config)));
        return new HashOnlyTimestampOverride(lazy.Value, config.ImprintHash);
    }

    private static ITimestampClient DefaultFactory(IntegratorTimestampConfig config)
    {
        var uri = new Uri(config.Url);
        if (uri.Host.EndsWith(KamuSmHostSuffix, StringComparison.OrdinalIgnoreCase))
        {
            // The username must parse as an invariant-culture integer: "14002" gives 14002, while
            // null or "abc" throws ArgumentException.
            if (!int.TryParse(config.Username, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var customerNo))
                throw new ArgumentException("Kamu SM TSA için kullanıcı adı sayısal müşteri no olmalı (ör. 14002); verilen: '"
                    + (config.Username ?? "(boş)") + "'.", nameof(config));
            // A blank or whitespace policy is replaced by the fixed default OID.
            var policy = string.IsNullOrWhiteSpace(config.PolicyOid) ? "2.16.792.1.2.1.1.5.7.3.1" : config.PolicyOid!;
            return new KamuSmTimestampClient(uri, customerNo, config.Password ?? string.Empty, policy, null);
        }

        // Empty strings become null so these options stay unset.
        return new HttpTimestampClient(new TimestampClientOptions(uri)
        {
            Username = string.IsNullOrEmpty(config.Username) ? null : config.Username,
            Password = string.IsNullOrEmpty(config.Password) ? null : config.Password,
            PolicyOid = string.IsNullOrEmpty(config.PolicyOid) ? null : config.PolicyOid
        });
    }

    /// <summary>
    /// Joins the fields with '|' and maps nulls to "-". For example, Url "u" with no username, no
    /// password, no policy and hash name "SHA256" gives "u|-|-|-|SHA256". An empty password also
    /// maps to "-", but an empty username stays "".
    /// </summary>
    private static string Fingerprint(IntegratorTimestampConfig config)
    {
        // Parola asla düz anahtarlanmaz.
        var pwdHash = string.IsNullOrEmpty(config.Password)
            ? "-"
            : Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(config.Password)));
        return string.Join('|',
            config.Url,
            config.Username ?? "-",
            pwdHash,
            config.PolicyOid ?? "-",
            config.ImprintHash.Name ?? "-");
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        foreach (var lazy in _clients.Values)
        {
            // Checking IsValueCreated first keeps Value from creating a client only to dispose it.
            if (lazy.IsValueCreated && lazy.Value is IDisposable d) d.Dispose();
        }
        _clients.Clear();
    }
}
