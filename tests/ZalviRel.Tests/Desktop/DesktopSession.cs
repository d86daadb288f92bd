using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Threading;
using ZalviRel.Desktop;
using ZalviRel.Desktop.Bridge.SingleInstance;
using ZalviRel.Desktop.Diagnostics;
using ZalviRel.Desktop.Services;
using ZalviRel.Desktop.ViewModels;

namespace ZalviRel.Tests.Desktop;

/// <summary>
/// Runs desktop tests on a headless Avalonia UI thread beside the running program (one
/// <see cref="ProgramApp"/> for the session), each test with a fresh settings folder
/// (XDG_CONFIG_HOME) so its own settings.json and history.json start empty.
/// </summary>
public static class DesktopSession
{
    private static readonly Lazy<HeadlessUnitTestSession> Session = new(() =>
        HeadlessUnitTestSession.StartNew(typeof(DesktopSession), AvaloniaTestIsolationLevel.PerAssembly));

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<ProgramApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>The name suffix of the running program's single-instance guard.</summary>
    public static readonly string SingleInstanceSuffix = "test-" + Guid.NewGuid().ToString("N");

    /// <summary>The running program's desktop lifetime.</summary>
    public static IClassicDesktopStyleApplicationLifetime Desktop => (IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!;

    /// <summary>The running program's main window view model.</summary>
    public static MainWindowViewModel Program => (MainWindowViewModel)Desktop.MainWindow!.DataContext!;

    /// <summary>The settings folder of the running test.</summary>
    public static string ConfigHome => Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!;

    public static Task RunAsync(Func<Task> test) =>
        // The Task<TResult> overload runs the whole test on the UI thread, awaits included. The
        // program starts before the first test, in its own folder; each test then gets a fresh one.
        Session.Value.Dispatch(async () =>
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("zalvirel-desktop-").FullName);
            await test();
            return true;
        }, CancellationToken.None);

    public static Task RunAsync(Action test) => RunAsync(() => { test(); return Task.CompletedTask; });

    /// <summary>Runs the work posted to the UI thread until <paramref name="done"/> holds.</summary>
    public static async Task UntilAsync(Func<bool> done, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out waiting on the UI thread");
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }
}

/// <summary>
/// The program's App, started as Program starts it: the file log, a desktop lifetime with a
/// <c>zalvirel://show</c> argument and the single-instance guard, in its own settings folder whose
/// settings.json puts the bridge on a free port.
/// </summary>
public sealed class ProgramApp : App
{
    public override void RegisterServices()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("zalvirel-program-").FullName);
        DesktopLog.Initialize();
        var settings = new SettingsService();
        settings.Current.Bridge.PortRange = [TestEnvironment.FreePort()];
        settings.Save();
        SingleInstance = SingleInstanceMutex.CreateWithSuffix(DesktopSession.SingleInstanceSuffix);
        ApplicationLifetime = new ClassicDesktopStyleApplicationLifetime { Args = ["zalvirel://show"] };
        base.RegisterServices();
    }
}

/// <summary>Desktop tests share one UI thread, the running program and the process's XDG_CONFIG_HOME, so they run one at a time.</summary>
[CollectionDefinition("Desktop", DisableParallelization = true)]
public sealed class DesktopCollection;
