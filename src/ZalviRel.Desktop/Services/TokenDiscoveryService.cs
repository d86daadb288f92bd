/*
 * Looks for PKCS#11 driver libraries at a fixed list of Windows paths, loads each one it finds
 * once, and collects the slots that have a token inserted. TokenDiscoveryService owns the loaded
 * modules in a cache that lasts until a cache-invalidating scan or Dispose, and DiscoveryResult
 * only lends them out. TokenWatcher repeats the scan in a background loop, compares the set of
 * token keys between passes, and posts the added and removed keys to the Avalonia UI thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZalviRel.Desktop.Diagnostics;
using ZalviRel.Exceptions;
using ZalviRel.Pkcs11;
namespace ZalviRel.Desktop.Services;
/// <summary>
/// Bilinen Windows PKCS#11 sürücü yollarını <c>File.Exists</c> ile dener — sürücü dizinleri taranmaz.
/// Yüklenen sürücü modülleri <c>Dispose()</c>'a kadar önbellekte tutulur ve yeniden kullanılır.
/// </summary>
public sealed class TokenDiscoveryService : IDisposable
{
    /// <summary>
    /// Order matters: when two entries resolve to the same file, the earlier name and path win.
    /// </summary>
    private static readonly (string Name, string Path)[] KnownLocations =
    {
        // AKİS
        ("AKİS (TÜBİTAK)", @"C:\Windows\System32\akisp11.dll"),
        ("AKİS 32-bit", @"C:\Windows\SysWOW64\akisp11.dll"),
        // SafeNet
        ("SafeNet eToken",                    @"C:\Windows\System32\eTPKCS11.dll"),
        ("SafeNet Authentication Client", @"C:\Program Files\SafeNet\Authentication\SAC\x64\eTPKCS11.dll"),
        // Gemalto
        ("Gemalto IDGo 800", @"C:\Program Files\Gemalto\IDGo 800 PKCS#11\IDPrimePKCS1164.dll"),
        ("Gemalto Classic Client", @"C:\Program Files\Gemalto\Classic Client\BIN\gclibcs.dll"),
        // Bit4id
        ("Bit4id UniversalMW", @"C:\Windows\System32\bit4xpki.dll"),
        // ACS
        ("ACS CryptoMate", @"C:\Windows\System32\acospkcs11.dll"),
        // E-KYS
        ("E-KYS (EBYS)", @"C:\Windows\System32\ekys_pkcs11.dll"),
    };

    // ── API ───────────────────────────────────────────────────────────────────

    private readonly Dictionary<string, Pkcs11Module> _moduleCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// These are paths whose load threw. Later scans skip them until invalidateCache is passed, so
    /// a broken driver is not reloaded on every poll.
    /// </summary>
    private readonly HashSet<string> _failedPaths = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Scans and the disposal in Dispose both take this lock, so Dispose waits for a running scan
    /// before it disposes modules.
    /// </summary>
    private readonly object _gate = new();
    private bool _disposed;
    /// <summary><c>File.Exists</c> ile hazır sürücü yollarını listeler — dizin taranmaz.</summary>
    public IReadOnlyList<DiscoveredDriver> FindInstalled()
    {
        var found = new List<DiscoveredDriver>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, path) in KnownLocations)
        {
            if (!File.Exists(path)) continue;
            var resolved = ResolveWow64Redirection(path);
            // Duplicates are found by resolved path, but the returned driver keeps the listed
            // path.
            if (!seen.Add(resolved)) continue;
            found.Add(new DiscoveredDriver(name, path));
        }
        return found;
    }

    /// <summary>
    /// 32-bit süreçte System32 altındaki yolu SysWOW64 karşılığına çevirir;
    /// aynı dosyaya giden yollar böylece bir kez sayılır.
    /// </summary>
    private static string ResolveWow64Redirection(string path)
    {
        if (Environment.Is64BitProcess) return path;
        var system32 = Environment.GetFolderPath(Environment.SpecialFolder.System);
        var syswow64 = Environment.GetFolderPath(Environment.SpecialFolder.SystemX86);
        if (string.IsNullOrEmpty(system32) || string.IsNullOrEmpty(syswow64)) return path;
        if (path.StartsWith(system32, StringComparison.OrdinalIgnoreCase))
            return Path.Combine(syswow64, path[system32.Length..].TrimStart('\\', '/'));
        return path;
    }

    /// <summary>
    /// Bilinen tüm sürücü yollarını tarar; bulunanları yükleyip (önbellekte yoksa) token takılı slotları toplar.
    /// Yüklenemeyen yollar işaretlenir ve önbellek temizlenene kadar atlanır; erişim hataları sessizce yutulur.
    /// </summary>
    public DiscoveryResult DiscoverAllTokens(bool invalidateCache = false)
    {
        lock (_gate)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(TokenDiscoveryService));
            if (invalidateCache)
            {
                // Disposal errors are ignored so that one bad module cannot stop the cache from
                // being cleared.
                foreach (var m in _moduleCache.Values) { try { m.Dispose(); } catch { } }
                _moduleCache.Clear();
                _failedPaths.Clear();
            }

            var tokens = new List<DiscoveredToken>();
            var scannedDriverPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var (name, path) in KnownLocations)
            {
                if (!File.Exists(path)) continue;
                var resolved = ResolveWow64Redirection(path);
                if (!scannedDriverPaths.Add(resolved)) continue;
                // The cache and the failed set are keyed by the listed path, while the per-scan
                // duplicate check uses the resolved one.
                if (_failedPaths.Contains(path)) continue;
                if (!_moduleCache.TryGetValue(path, out var module))
                {
                    try { module = Pkcs11Module.Load(path); }
                    catch (Exception ex)
                    {
                        DesktopLog.TokenError("load", ex);
                        _failedPaths.Add(path);
                        continue;
                    }
                    // Only successful loads are cached. A module whose slot listing fails later
                    // stays cached and is queried again on the next scan.
                    _moduleCache[path] = module;
                }
                try
                {
                    // Each token holds the cached module, so it can be used only until the cache
                    // is invalidated or the service is disposed.
                    foreach (var s in module.EnumerateSlots(onlyWithTokenPresent: true))
                        tokens.Add(new DiscoveredToken(module, s, name, path));
                }
                catch (TokenAccessException ex) { DesktopLog.TokenError("slots", ex); }
                catch (Exception ex) { DesktopLog.TokenError("slots", ex); }
            }

            // The module count covers the whole cache, including modules from earlier scans whose
            // file is no longer found or which gave no token this time.
            DesktopLog.TokensDiscovered(_moduleCache.Count, tokens.Count);
            return new DiscoveryResult(_moduleCache.Values.ToArray(), tokens);
        }
    }

    public void Dispose()
    {
        // The flag is set before the lock is taken, so a scan waiting on the lock sees it and
        // throws ObjectDisposedException. The failed set is left as it is.
        if (_disposed) return;
        _disposed = true;
        lock (_gate)
        {
            foreach (var m in _moduleCache.Values) { try { m.Dispose(); } catch { } }
            _moduleCache.Clear();
        }
    }
}
/// <summary>Discovery taramasının özet sonucu.</summary>
public sealed class DiscoveryResult : IDisposable
{
    public IReadOnlyList<Pkcs11Module> Modules { get; }
    public IReadOnlyList<DiscoveredToken> Tokens { get; }
    internal DiscoveryResult(IReadOnlyList<Pkcs11Module> modules, IReadOnlyList<DiscoveredToken> tokens)
    {
        Modules = modules;
        Tokens = tokens;
    }
    public void Dispose() { /* modüller TokenDiscoveryService önbelleğine aittir */ }
}
/// <summary>
/// Periyodik arka plan tarayıcı: token bağlantı durumundaki değişiklikleri yakalar.
/// Yeni token eklendiğinde veya çıkarıldığında <see cref="Changed"/> olayı tetiklenir.
/// </summary>
public sealed class TokenWatcher : IDisposable
{
    private readonly TokenDiscoveryService _discovery;
    private CancellationTokenSource? _cts;
    public event EventHandler<TokenChangeEvent>? Changed;
    public TokenWatcher(TokenDiscoveryService discovery) { _discovery = discovery; }
    public void Start(TimeSpan interval)
    {
        // This cancels the loop from any previous Start before a new one begins with its own
        // token.
        Stop();
        _cts = new CancellationTokenSource();
        // The task is not awaited. The loop catches its own exceptions and ends only on
        // cancellation.
        _ = RunAsync(interval, _cts.Token);
    }
    public void Stop()
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
    }
    private async Task RunAsync(TimeSpan interval, CancellationToken ct)
    {
        var previousKeys = new HashSet<string>();
        // Forces an event on the first pass, even when there are no tokens, so subscribers get an
        // initial state.
        var firstPass = true;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Ağır disk/PKCS#11 işi UI'ı dondurmasın diye ThreadPool'da koş — Dispatcher
                // yalnızca olay bildirilirken meşgul olur.
                var result = await Task.Run(() => _discovery.DiscoverAllTokens(), ct);
                var tokens = result.Tokens;
                var currentKeys = tokens.Select(KeyOf).ToHashSet();
                // Example: previous {A, B} and current {B, C} give added [C] and removed [A]. An
                // equal set raises no event.
                var changed = firstPass || !currentKeys.SetEquals(previousKeys);
                if (changed)
                {
                    var added = currentKeys.Except(previousKeys).ToList();
                    var removed = previousKeys.Except(currentKeys).ToList();
                    // The value is copied because the posted callback runs later, after firstPass
                    // has already been set to false.
                    var isFirst = firstPass;
                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                        Changed?.Invoke(this, new TokenChangeEvent(tokens, added, removed, isFirst)));
                    previousKeys = currentKeys;
                    firstPass = false;
                }
            }
            catch (OperationCanceledException) { break; }
            catch { /* tarayıcı hataları arka plan döngüsünü durdurmasın */ }
            // The delay follows every pass, including a failed one, so the interval is the gap
            // between scans and not a fixed rate.
            try { await Task.Delay(interval, ct); }
            catch (OperationCanceledException) { break; }
        }
    }
    /// <summary>
    /// Keys separate slots within one driver by serial number, else label, else slot id, e.g.
    /// path|1234. The ?? operator skips only null, so an empty serial is still used.
    /// </summary>
    private static string KeyOf(DiscoveredToken t)
        => t.DriverPath + "|" + (t.Slot.Token?.SerialNumber ?? t.Slot.Token?.Label ?? t.Slot.SlotId.ToString());
    public void Dispose() { Stop(); }
}
