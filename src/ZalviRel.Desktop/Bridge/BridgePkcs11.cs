using System.Collections.Generic;
using ZalviRel.Pkcs11;

namespace ZalviRel.Desktop.Bridge;

/// <summary>
/// Süreç-içi PKCS#11 modülü önbelleği: her sürücü yolu için 'Pkcs11Module.Load' en fazla bir kez yapılır.
/// Verilen iş önbellek kilidi tutulurken çalışır; böylece PKCS#11 çağrıları sıraya konur.
/// </summary>
internal static class BridgePkcs11
{
    private static readonly object Gate = new();
    private static readonly Dictionary<string, Pkcs11Module> Cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>'driverPath' için modülü yükler (gerekirse önbelleğe alır) ve 'work'ü çalıştırır.</summary>
    public static T WithModule<T>(string driverPath, Func<Pkcs11Module, T> work)
    {
        lock (Gate)
        {
            // The comparer ignores case, so driver paths that differ only in letter case share one
            // loaded module.
            if (!Cache.TryGetValue(driverPath, out var module))
            {
                module = Pkcs11Module.Load(driverPath);
                Cache[driverPath] = module;
            }

            // The work runs inside the lock, so a slow token operation blocks every other caller,
            // whatever driver path it uses.
            return work(module);
        }
    }
}
