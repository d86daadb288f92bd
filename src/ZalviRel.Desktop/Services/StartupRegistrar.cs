namespace ZalviRel.Desktop.Services;
/// <summary>
/// "Oturum açılışında çalıştır" sync mantığı — IStartupRegistry soyutlaması
/// üzerinden çalışır; gerçek sistem bağlantısı yerine saf mantık. Windows
/// Run anahtarı WindowsStartupRegistry tarafında sağlanır.
/// </summary>
internal static class StartupRegistrar
{
    /// <summary>Run anahtarındaki değer adı.</summary>
    public const string RunValueName = "ZalviRel";
    /// <summary>Eski AGENT_NAME tabanlı legacy değer adı — sync/disable temizliği için.</summary>
    public const string LegacyAgentRunValueName = "ZalviRel Köprüsü";
    /// <summary>
    /// Desired state'i sistem kaydına uygular. isManagedInstall false ise
    /// (ör. geliştirme/debug) dokunulmaz. Path değiştiyse entry güncellenir.
    /// Hata sessizce yutulur; sonucu bildiren bool döndürür (loglama üst katmanda).
    /// </summary>
    public static bool Sync(IStartupRegistry registry, bool desired, string exePath, bool isManagedInstall)
    {
        ArgumentNullException.ThrowIfNull(registry);
        // Unmanaged installs never touch the registry, not even to disable, so a debug run leaves
        // an existing entry alone.
        if (!isManagedInstall) return false;
        // Turning the option off goes through Disable, which also clears the legacy value name.
        if (!desired) return Disable(registry);
        // An empty path returns false before any read, so an existing entry is neither changed nor
        // removed.
        if (string.IsNullOrWhiteSpace(exePath)) return false;
        var quoted = Quote(exePath);
        try
        {
            // Comparison is case-insensitive on the quoted form, so "C:\App\W.exe" and
            // "c:\app\w.exe" count as equal and nothing is rewritten; true means a write actually
            // happened.
            if (string.Equals(registry.Read(RunValueName), quoted, StringComparison.OrdinalIgnoreCase))
                return false;
            registry.Write(RunValueName, quoted);
            return true;
        }
        catch { return false; }
    }
    /// <summary>
    /// Hem yeni hem eski kaydı siler (artıklar kalmasın).
    /// Herhangi biri silindiyse true.
    /// </summary>
    public static bool Disable(IStartupRegistry registry)
    {
        ArgumentNullException.ThrowIfNull(registry);
        var any = false;
        foreach (var name in new[] { RunValueName, LegacyAgentRunValueName })
        {
            try
            {
                // Read first so that true is returned only when a value really existed; a failure
                // on one name still lets the other be tried.
                if (registry.Read(name) is null) continue;
                registry.Delete(name);
                any = true;
            }
            catch { }
        }
        return any;
    }
    public static bool IsEnabled(IStartupRegistry registry)
    {
        ArgumentNullException.ThrowIfNull(registry);
        // Only the current name is checked; a lone legacy value reports disabled.
        try { return registry.Read(RunValueName) is not null; }
        catch { return false; }
    }
    internal static string Quote(string path)
    {
        var trimmed = path.Trim();
        // Quoting is added only when both ends lack it; a path starting with a quote but not
        // ending with one gets wrapped again. Example: C:\a b\w.exe becomes "C:\a b\w.exe".
        return trimmed.StartsWith('"') && trimmed.EndsWith('"') ? trimmed : $"\"{trimmed}\"";
    }
}
/// <summary>
/// Windows HKCU Run anahtarı — gerçek OS köprüsü. Anahtar yoksa
/// Read null döndürür, Write/Delete hiçbir şey yapmaz.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class WindowsStartupRegistry : IStartupRegistry
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    public string? Read(string valueName)
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKeyPath);
        // A value of a non-string registry type also comes back as null.
        return key?.GetValue(valueName) as string;
    }
    public void Write(string valueName, string value)
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
        if (key is null) return;
        // REG_SZ olarak yazılır.
        key.SetValue(valueName, value, Microsoft.Win32.RegistryValueKind.String);
    }
    public void Delete(string valueName)
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
        if (key is null) return;
        // A missing value is ignored, so deleting twice is harmless.
        key.DeleteValue(valueName, throwOnMissingValue: false);
    }
}
