using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using ZalviRel.Desktop;

namespace ZalviRel.Tests.Desktop;

/// <summary>
/// Runs desktop tests on a headless Avalonia UI thread with the program's own App, each with a
/// fresh settings folder (XDG_CONFIG_HOME) so settings.json and history.json start empty.
/// </summary>
public static class DesktopSession
{
    private static readonly Lazy<HeadlessUnitTestSession> Session = new(() => HeadlessUnitTestSession.StartNew(typeof(DesktopSession)));

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>The settings folder of the running test.</summary>
    public static string ConfigHome => Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!;

    public static Task RunAsync(Func<Task> test)
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("zalvirel-desktop-").FullName);
        // The Task<TResult> overload runs the whole test on the UI thread, awaits included.
        return Session.Value.Dispatch(async () => { await test(); return true; }, CancellationToken.None);
    }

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

/// <summary>Desktop tests share one UI thread and the process's XDG_CONFIG_HOME, so they run one at a time.</summary>
[CollectionDefinition("Desktop", DisableParallelization = true)]
public sealed class DesktopCollection;
