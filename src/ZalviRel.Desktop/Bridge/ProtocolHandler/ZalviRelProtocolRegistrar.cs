using System.Diagnostics;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace ZalviRel.Desktop.Bridge.ProtocolHandler;

/// <summary>
/// Writes and removes the Windows URL protocol handler registration for zalvirel://
/// under HKEY_CURRENT_USER so a per-user install can handle it without
/// admin rights.
///
/// Registry layout written:
///   HKCU\Software\Classes\zalvirel
///     (Default)          = "URL:ZalviRel Protocol"
///     URL Protocol       = ""           ← marks key as a URL scheme handler
///   HKCU\Software\Classes\zalvirel\shell\open\command
///     (Default)          = "{exe}" "%1"
///
/// All methods are no-ops on non-Windows platforms.
/// </summary>
public sealed class ZalviRelProtocolRegistrar
{
    // HKCU\Software\Classes is the per-user view of HKCR, writable
    // without requiring admin elevation.
    private const string ProtocolKey = @"Software\Classes\zalvirel";
    /// <summary>
    /// Sits under ProtocolKey, so deleting that tree also removes the command.
    /// </summary>
    private const string CommandSubKey = @"Software\Classes\zalvirel\shell\open\command";
    private const string UrlProtocolValueName = "URL Protocol";
    private const string DefaultDisplayName = "URL:ZalviRel Protocol";

    /// <summary>
    /// Returns true if the zalvirel:// handler is registered and points to a valid key.
    /// Does not verify that the registered executable still exists — callers that
    /// need that check should do it separately.
    /// </summary>
    public bool IsRegistered()
    {
        if (!OperatingSystem.IsWindows())
            return false;

        return IsRegisteredCore();
    }

    [SupportedOSPlatform("windows")]
    private bool IsRegisteredCore()
    {
        try
        {
            // Read-only open; a missing key means not registered, not an error.
            using var protocolKey = Registry.CurrentUser.OpenSubKey(ProtocolKey, writable: false);
            if (protocolKey is null)
                return false;

            // The presence of the "URL Protocol" empty-string value is what marks
            // this key as a URL scheme entry. Its absence means it was partially
            // created (e.g. by a failed earlier run) and is not a valid handler.
            return protocolKey.GetValue(UrlProtocolValueName) is not null;
        }
        catch (Exception ex)
        {
            Trace.TraceWarning("[ProtocolRegistrar] IsRegistered check failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Writes the HKCU registration. Idempotent — safe to call multiple times.
    /// </summary>
    /// <param name="executablePath">
    /// Absolute path to the main executable to invoke for zalvirel:// links.
    /// </param>
    /// <exception cref="ArgumentNullException"/>
    /// <exception cref="UnauthorizedAccessException">
    /// Thrown when the current process lacks write access to HKCU (rare, but
    /// can happen in locked-down environments or non-interactive sessions).
    /// </exception>
    public void Register(string executablePath)
    {
        // Validated on every platform, so a blank path throws even where registration is skipped.
        ArgumentException.ThrowIfNullOrWhiteSpace(executablePath);

        if (!OperatingSystem.IsWindows())
        {
            Trace.TraceInformation("[ProtocolRegistrar] Register: non-Windows platform, skipping.");
            return;
        }

        RegisterCore(executablePath);
    }

    [SupportedOSPlatform("windows")]
    private void RegisterCore(string executablePath)
    {
        try
        {
            // Touch the protocol root key first — creates or opens it.
            using (var protocolKey = Registry.CurrentUser.CreateSubKey(ProtocolKey, writable: true))
            {
                // SetValue with a null name writes the key's (Default) value.
                protocolKey.SetValue(null, DefaultDisplayName);
                // The value must exist even though empty; IsRegistered checks for its presence.
                protocolKey.SetValue(UrlProtocolValueName, string.Empty);
            }

            // Command sub-key: shell\open\command
            using (var cmdKey = Registry.CurrentUser.CreateSubKey(CommandSubKey, writable: true))
            {
                // Quoting the path handles spaces; the %1 token is replaced by the URL at launch.
                cmdKey.SetValue(null, $"\"{executablePath}\" \"%1\"");
            }

            Trace.TraceInformation("[ProtocolRegistrar] Registered zalvirel:// -> " + executablePath);
        }
        catch (Exception ex)
        {
            Trace.TraceError($"[ProtocolRegistrar] Register failed: {ex}");
            // Logged then rethrown so callers still see the failure, such as
            // UnauthorizedAccessException.
            throw;
        }
    }

    /// <summary>
    /// Ensures registration is current. If already registered, this is still
    /// safe to call — it overwrites with the latest path, covering upgrades
    /// where the exe path changes.
    /// </summary>
    public void EnsureRegistered(string executablePath) => Register(executablePath);

    /// <summary>
    /// Removes the HKCU zalvirel:// registration entirely.
    /// No-op when not currently registered.
    /// </summary>
    public void Unregister()
    {
        if (!OperatingSystem.IsWindows())
        {
            Trace.TraceInformation("[ProtocolRegistrar] Unregister: non-Windows platform, skipping.");
            return;
        }

        UnregisterCore();
    }

    [SupportedOSPlatform("windows")]
    private void UnregisterCore()
    {
        try
        {
            // DeleteSubKeyTree with throwOnMissingSubKey: false is the idempotent form.
            Registry.CurrentUser.DeleteSubKeyTree(ProtocolKey, throwOnMissingSubKey: false);
            Trace.TraceInformation("[ProtocolRegistrar] Unregistered zalvirel://");
        }
        catch (Exception ex)
        {
            Trace.TraceError($"[ProtocolRegistrar] Unregister failed: {ex}");
            // Rethrown after logging; only a missing key is tolerated silently.
            throw;
        }
    }
}
