using System.Security.Cryptography;
using System.Text;

namespace ZalviRel.Server.AspNetCore.Integrators;

/// <summary>
/// Integrator registry backed by an in-process list. Configuration callers
/// (a host application's startup) build the list at boot time; the registry
/// then serves <see cref="TryResolveByApiKey"/> / <see cref="GetById"/> from
/// the immutable collection. The registry snapshots the records from the
/// supplied enumerable — mutating the original list after construction has
/// no effect.
/// </summary>
public sealed class InMemoryIntegratorRegistry : IIntegratorRegistry
{
    /// <summary>Stable integrator id of the demo integrator.</summary>
    public const string DemoIntegratorId = "demo";

    /// <summary>
    /// Demo / public integration key, used as the default for <see cref="IntegratorRecord.ApiKey"/>
    /// in the smoke fixtures. Production deployments override this through
    /// startup configuration.
    /// </summary>
    public const string DefaultDemoApiKey = "zalvirel-demo-key";

    /// <summary>
    /// Demo HMAC secret — public, intended for the smoke fixtures only.
    /// Production deployments override this through the startup configuration.
    /// </summary>
    public static byte[] DefaultDemoHmacSecret
        => Encoding.UTF8.GetBytes("zalvirel-demo-hmac-secret-0000000000");

    private readonly IReadOnlyList<IntegratorRecord> _records;
    private readonly Dictionary<string, IntegratorRecord> _byId;

    /// <summary>
    /// Build a registry over the supplied integrator records. Records are
    /// snapshot immediately; later mutation of the input list does not affect
    /// the registry. Throws <see cref="ArgumentException"/> when an HMAC
    /// secret is shorter than 32 bytes or an API key is empty — operators
    /// must fix the configuration before boot rather than discover the
    /// weakness on the first signature attempt.
    /// </summary>
    public InMemoryIntegratorRegistry(IEnumerable<IntegratorRecord> records)
    {
        ArgumentNullException.ThrowIfNull(records);

        // The input is enumerated exactly once. Validation and both lookups use this copy.
        List<IntegratorRecord> snapshot = records.ToList();
        foreach (IntegratorRecord record in snapshot)
        {
            // A null secret is rejected the same way as a short one.
            if (record.HmacSecret is null || record.HmacSecret.Length < 32)
            {
                throw new ArgumentException(
                    $"Integrator '{record.IntegratorId}' has an HMAC secret shorter than 32 bytes.",
                    nameof(records));
            }

            // A null API key is rejected here as well, so TryResolveByApiKey can encode every
            // stored key.
            if (string.IsNullOrWhiteSpace(record.ApiKey))
            {
                throw new ArgumentException(
                    $"Integrator '{record.IntegratorId}' has an empty API key.",
                    nameof(records));
            }
        }

        _records = snapshot;
        // ToDictionary throws on a duplicate IntegratorId. Ids are compared ordinally, so "Demo"
        // and "demo" are distinct.
        _byId = snapshot.ToDictionary(r => r.IntegratorId, StringComparer.Ordinal);
    }

    /// <summary>Constant-time API key lookup across all registered integrators.</summary>
    public bool TryResolveByApiKey(string apiKey, out IntegratorRecord? record)
    {
        record = null;
        // An empty candidate returns false before any comparison is made.
        if (string.IsNullOrEmpty(apiKey))
        {
            return false;
        }

        byte[] candidate = Encoding.UTF8.GetBytes(apiKey);
        IntegratorRecord? match = null;

        // The loop never breaks early, so every record is compared whatever matches. If two
        // records share a key, the last one wins.
        foreach (IntegratorRecord r in _records)
        {
            byte[] known = Encoding.UTF8.GetBytes(r.ApiKey);
            if (CryptographicOperations.FixedTimeEquals(candidate, known))
            {
                match = r;
            }
        }

        if (match is null)
        {
            return false;
        }

        record = match;
        return true;
    }

    /// <summary>Resolve an integrator record by stable id.</summary>
    public IntegratorRecord? GetById(string integratorId)
        => integratorId is not null && _byId.TryGetValue(integratorId, out IntegratorRecord? r)
            ? r
            : null;
}
