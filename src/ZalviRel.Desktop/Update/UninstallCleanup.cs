/*
 * Removes the desktop's own registry footprint during uninstall: the per-user autostart entry, the
 * protocol handler and the shell integration. Run calls the three removals in a fixed sequence.
 * Each removal catches its own exception, so a failure in one step never stops the next step or
 * the uninstall.
 */
using System.Runtime.Versioning;
using ZalviRel.Desktop.Bridge.ProtocolHandler;
using ZalviRel.Desktop.Services;

namespace ZalviRel.Desktop.Update;

/// <summary>
/// Velopack uninstall cleanup (<c>VelopackApp.WithOnBeforeUninstallFastCallback</c>).
///
/// The installer does not own the desktop: per-user autostart (the "desktop in
/// the system tray" switch), the ZalviRel protocol handler and the shell integration
/// are registry entries it knows nothing about. This runs inside the departing
/// installation, so uninstalling leaves no HKCU\...\Run entry pointing into an
/// installation that no longer exists, and no stale handler on the system either.
///
/// Deliberately touches nothing else. The uninstall hook runs synchronously and
/// every step swallows its own failure — uninstall must never block on this.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class UninstallCleanup
{
    public static void Run()
    {
        RemoveAutostart();
        RemoveProtocolHandler();
        RemoveShellIntegration();
    }

    public static void RemoveAutostart()
    {
        try
        {
            // Disable is given a WindowsStartupRegistry instance, so the real per-user registry is
            // edited here.
            StartupRegistrar.Disable(new WindowsStartupRegistry());
        }
        catch
        {
            // Best effort: a failed registry delete must not fail the uninstall.
        }
    }

    private static void RemoveProtocolHandler()
    {
        try
        {
            new ZalviRelProtocolRegistrar().Unregister();
        }
        catch
        {
        }
    }

    private static void RemoveShellIntegration()
    {
        try
        {
            var integration = new ShellIntegration();
            // Uninstall is called only when IsInstalled reports the integration as present;
            // otherwise nothing is touched.
            if (integration.IsInstalled())
                integration.Uninstall();
        }
        catch
        {
        }
    }
}
