/*
 * Adds and removes two Explorer entry points that start the running executable with a file path: a
 * per-user right-click verb for every file type, and a shortcut in the user's Send To folder.
 * Install and Uninstall run the registry step before the shortcut step. IsInstalled is true when
 * either entry exists, so a half-finished install still counts as installed.
 */
using System.Reflection;
using Microsoft.Win32;

namespace ZalviRel.Desktop.Services;
public sealed class ShellIntegration
{
    private const string MenuLabel = "ZalviRel ile İmzala";
    /// <summary>
    /// The * under Software\Classes applies the verb to all file types, and HKCU keeps it per user.
    /// </summary>
    private const string ClassicKey = @"Software\Classes\*\shell\ZalviRel";
    private const string SendToLabel = "ZalviRel.lnk";
    /// Platform desteği — Windows: Explorer entegrasyonu, Linux/Mac: N/A.
    public bool IsWindows => OperatingSystem.IsWindows();
    /// Kurulu mu kontrol et.
    public bool IsInstalled()
    {
        // Non-Windows platforms report not installed instead of throwing, unlike Install and
        // Uninstall.
        if (!OperatingSystem.IsWindows()) return false;
        return IsClassicInstalledWin() || IsSendToInstalled();
    }
    /// Kur — Windows.
    public void Install()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        InstallClassicWin();
        InstallSendTo();
    }
    /// Kaldır — Windows.
    public void Uninstall()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        UninstallClassicWin();
        UninstallSendTo();
    }
    // ──────────────────────────────────────────────
    // Klasik Sağ-Tık (HKCU registry, admin gerektirmez)
    // ──────────────────────────────────────────────
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static bool IsClassicInstalledWin()
    {
        using var key = Registry.CurrentUser.OpenSubKey(ClassicKey);
        return key != null;
    }
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void InstallClassicWin()
    {
        var exePath = GetExecutablePath();
        using var key = Registry.CurrentUser.CreateSubKey(ClassicKey)
            ?? throw new InvalidOperationException("Registry anahtarı oluşturulamadı.");
        // The key's default value is the text Explorer shows in the menu.
        key.SetValue(null, MenuLabel);
        key.SetValue("Icon", exePath);
        using var cmd = key.CreateSubKey("command")
            ?? throw new InvalidOperationException("command anahtarı oluşturulamadı.");
        // Explorer replaces %1 with the clicked file's path, and quoting both parts keeps paths
        // with spaces as single arguments, e.g. "C:\Apps\Z.exe" "C:\Docs\a b.pdf".
        cmd.SetValue(null, $"\"{exePath}\" \"%1\"");
    }
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void UninstallClassicWin()
    {
        // A missing key is not an error, so uninstalling twice does no harm.
        Registry.CurrentUser.DeleteSubKeyTree(ClassicKey, throwOnMissingSubKey: false);
    }
    // ──────────────────────────────────────────────
    // Send To (.lnk — WScript.Shell COM, HKCU, admin gerektirmez)
    // ──────────────────────────────────────────────
    private static string SendToPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SendTo), SendToLabel);
    private static bool IsSendToInstalled()
    {
        return File.Exists(SendToPath);
    }
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void InstallSendTo()
    {
        var exePath = GetExecutablePath();
        var linkPath = SendToPath;
        // WScript.Shell COM ile .lnk oluştur (reflection ile late-bound)
        var shellType = Type.GetTypeFromProgID("WScript.Shell");
        // Without the WScript.Shell COM class this returns quietly, so Install can finish with
        // only the registry verb.
        if (shellType == null) return;
        var shell = Activator.CreateInstance(shellType);
        if (shell == null) return;
        var shortcut = shellType.InvokeMember(
            "CreateShortcut",
            BindingFlags.InvokeMethod,
            null, shell,
            new object[] { linkPath });
        if (shortcut == null) return;
        var shortcutType = shortcut.GetType();
        shortcutType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, shortcut, new object[] { exePath });
        // The ,0 suffix picks the first icon resource in the executable.
        shortcutType.InvokeMember("IconLocation", BindingFlags.SetProperty, null, shortcut, new object[] { exePath + ",0" });
        shortcutType.InvokeMember("Description", BindingFlags.SetProperty, null, shortcut, new object[] { MenuLabel });
        shortcutType.InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, null);
    }
    private static void UninstallSendTo()
    {
        var path = SendToPath;
        // Delete failures are swallowed, so Uninstall reports nothing if the shortcut stays.
        if (File.Exists(path)) { try { File.Delete(path); } catch { } }
    }
    private static string GetExecutablePath()
    {
        // Both entries point at whatever binary is running the install, not at a fixed location.
        var path = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
        return path ?? throw new InvalidOperationException("Executable path alınamadı.");
    }
}
