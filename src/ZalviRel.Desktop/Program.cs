using System;
using System.Diagnostics;
using Avalonia;
using Avalonia.Logging;
using Velopack;
using ZalviRel.Desktop.Bridge.SingleInstance;
using ZalviRel.Desktop.Diagnostics;
using ZalviRel.Desktop.Update;

namespace ZalviRel.Desktop;

/// <summary>
/// Entry point. The startup order is Velopack hooks, log, crash guard, single-instance check, then
/// Avalonia.
/// </summary>
sealed class Program
{
    /// <summary>
    /// Set by <c>VelopackApp.OnRestarted</c> when the process was launched from a
    /// Velopack-managed apply (install/update). The value is the new version that the
    /// already-running previous-version process applied. If non-null, the updater should
    /// surface a "just updated to vX" confirmation in the UI shell on startup.
    /// </summary>
    internal static string? RestartedFromUpdate { get; private set; }

    // Initialization code. Don't use any Avalonia APIs or anything
    // SynchronizationContext-reliant here before the app builder is started:
    // things aren't initialized yet.
    [STAThread]
    public static void Main(string[] args)
    {
        // Velopack hooks must run first - VelopackApp.Run() handles install, update and
        // uninstall hook invocations before any other startup work. OnRestarted records the
        // version applied by an update; OnBeforeUninstallFastCallback cleans up on uninstall.
        if (OperatingSystem.IsWindows())
        {
            // Only registered on Windows, so RestartedFromUpdate always stays null on other
            // platforms.
            VelopackApp.Build().OnRestarted(v => { RestartedFromUpdate = v.ToString(); }).OnBeforeUninstallFastCallback(_ =>
            {
                if (OperatingSystem.IsWindows())
                    UninstallCleanup.Run();
            }).Run();
        }

        // Initialize the file-backed diagnostic log first. Everything else - the crash
        // handler, the single-instance logic, App.Initialize - logs through this, so it
        // must be up before any of them runs.
        DesktopLog.Initialize();

        // Install the crash handler next - it must observe exceptions thrown by all
        // subsequent bootstrap work (single-instance check, App.Initialize, engine load),
        // not just the Avalonia main loop.
        UnhandledExceptionGuard.Install();

        // On the owner path it is stored in App.SingleInstance, which keeps it referenced for the
        // life of the app.
        var mutex = new SingleInstanceMutex();
        if (!mutex.TryAcquire())
        {
            // A previous instance is already running. Forward our command-line args to it
            // (this is what makes a caller's next request reach the already-running desktop
            // process instead of spawning a second one) and exit before doing any of the
            // Avalonia bootstrap work - that is the whole point of the single-instance guard.
            if (!mutex.ForwardToRunningInstance(args))
            {
                // Written to both Trace listeners and the file log.
                Trace.TraceWarning("[ZalviRel] Single-instance IPC forward failed; exiting.");
                DesktopLog.Warn("single-instance IPC forward failed; exiting");
            }
            else
            {
                DesktopLog.Info("another instance is already running — forwarded args and exiting");
            }

            // The exit code is 0 whether or not the forward succeeded. The return after it is
            // never reached.
            Environment.Exit(0);
            return;
        }

        // We own the single instance. Remember the mutex so App.Initialize can wire up
        // the listener once the dispatcher is running. When unset (test/design hosts),
        // the App skips the IPC step entirely.
        App.SingleInstance = mutex;

        // Blocks until the desktop lifetime shuts down; Main returns only afterwards.
        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
