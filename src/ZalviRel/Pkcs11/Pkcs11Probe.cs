namespace ZalviRel.Pkcs11;

/// <summary>
/// Discovers known PKCS#11 driver DLLs (TÜBİTAK AKİS, Gemalto, SafeNet, Bit4id, …) registered
/// with the Windows filesystem. Cross-platform: returns an empty list off-Windows.
/// </summary>
public static class Pkcs11Probe
{
    /// <summary>One probed driver — display name + full path to the DLL.</summary>
    public sealed record Driver(string Name, string Path);

    /// <summary>Hardcoded known PKCS#11 driver paths covering the GİB-eligible mali-mühür + e-imza vendors.</summary>
    private static readonly (string Name, string Path)[] KnownLocations =
    [
        // TÜBİTAK BİLGEM AKİS — Turkish government mali-mühür.
        ("AKİS (TÜBİTAK)", @"C:\Windows\System32\akisp11.dll"),
        ("AKİS 32-bit", @"C:\Windows\SysWOW64\akisp11.dll"),

        // SafeNet eToken (now Thales) — popular Turkish USB stick.
        ("SafeNet eToken", @"C:\Windows\System32\eTPKCS11.dll"),
        ("SafeNet Authentication Client", @"C:\Program Files\SafeNet\Authentication\SAC\x64\eTPKCS11.dll"),

        // Gemalto / Thales — older sticks.
        ("Gemalto IDGo 800 (64-bit)", @"C:\Program Files\Gemalto\IDGo 800 PKCS#11\IDPrimePKCS1164.dll"),
        ("Gemalto Classic Client", @"C:\Program Files\Gemalto\Classic Client\BIN\gclibcs.dll"),

        // Bit4id UniversalMW — newer multi-vendor support.
        ("Bit4id UniversalMW", @"C:\Windows\System32\bit4xpki.dll"),

        // ACS / CryptoMate — used by some banks.
        ("ACS CryptoMate", @"C:\Windows\System32\acospkcs11.dll"),

        // E-KYS — Turkish e-Yazışma (EBYS) smart card.
        ("E-KYS (EBYS)", @"C:\Windows\System32\ekys_pkcs11.dll"),
    ];

    /// <summary>
    /// Returns every known PKCS#11 driver that exists on the current machine. On non-Windows platforms returns
    /// an empty list.
    /// </summary>
    public static IReadOnlyList<Driver> FindInstalled()
    {
        var results = new List<Driver>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Entries are checked in array order, so when two entries resolve to the same file the
        // earlier name is the one reported.
        foreach (var (name, rawPath) in KnownLocations)
        {
            // Existence is tested on the raw path, so in a 32-bit process a System32 entry is
            // checked against whatever the redirected location holds.
            if (!File.Exists(rawPath))
            {
                continue;
            }
            // The resolved path is only used to spot duplicates: in a 32-bit process the System32
            // and SysWOW64 AKİS entries map to one file and only the first is kept.
            var path = ResolveWow64Redirection(rawPath);
            if (seen.Add(path))
            {
                // The raw path is returned, not the resolved one.
                results.Add(new Driver(name, rawPath));
            }
        }
        return results;
    }

    /// <summary>
    /// Translate a raw path to the WOW64-effective path for the current process. A 32-bit process running on a 64-bit
    /// OS sees <c>%windir%\SysWOW64\*</c> at runtime — even when we hard-code a <c>%windir%\System32\*</c> path, the OS
    /// silently redirects 32-bit reads. We apply the redirection logically so the caller can test the same filesystem
    /// path the runtime will touch.
    /// </summary>
    /// <remarks>
    /// The system directories are read from <see cref="Environment.SpecialFolder"/> rather than the
    /// <c>WINDIR</c>/<c>SystemRoot</c> environment variables: an attacker-controlled environment must not be able to
    /// redirect PKCS#11 driver discovery to an arbitrary attacker-supplied DLL. The Known Folder API resolves the real
    /// per-user/system locations on every supported Windows version.
    /// </remarks>
    private static string ResolveWow64Redirection(string path)
    {
        var system32 = Environment.GetFolderPath(Environment.SpecialFolder.System);
        var sysWow64 = Environment.GetFolderPath(Environment.SpecialFolder.SystemX86);
        return ResolveWow64Redirection(path, Environment.Is64BitProcess, system32, sysWow64);
    }

    /// <summary>Pure test seam for <see cref="ResolveWow64Redirection(string)"/>.</summary>
    internal static string ResolveWow64Redirection(string path, bool is64BitProcess, string system32, string sysWow64)
    {
        if (is64BitProcess)
        {
            return path;
        }
        // An empty folder path, which the platform returns when a folder does not exist, leaves
        // the path unchanged.
        if (string.IsNullOrEmpty(system32) || string.IsNullOrEmpty(sysWow64))
        {
            return path;
        }
        // This is a plain prefix match, so the System32 folder must come first in the path.
        if (path.StartsWith(system32, StringComparison.OrdinalIgnoreCase))
        {
            // Example: "C:\Windows\System32\akisp11.dll" with sysWow64 "C:\Windows\SysWOW64"
            // becomes "C:\Windows\SysWOW64\akisp11.dll".
            var suffix = path.Substring(system32.Length).TrimStart('\\', '/');
            return sysWow64.TrimEnd('\\', '/') + '\\' + suffix;
        }
        return path;
    }
}
