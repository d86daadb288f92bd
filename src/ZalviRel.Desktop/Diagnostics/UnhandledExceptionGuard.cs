/*
 * Logs exceptions that would otherwise be lost. Install hooks the app domain and unobserved-task
 * events once, and InstallDispatcherGuard hooks the UI dispatcher. Every hook writes through
 * DesktopLog.Error.
 */
namespace ZalviRel.Desktop.Diagnostics;

internal static class UnhandledExceptionGuard
{
    private static bool _installed;

    public static void Install()
    {
        if (_installed)
        {
            return;
        }

        _installed = true;

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Log("appdomain", e.ExceptionObject as Exception, e.IsTerminating);

        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Log("unobserved-task", e.Exception, terminating: false);
            // Marking the exception observed stops the task scheduler from escalating it.
            e.SetObserved();
        };
    }

    public static void InstallDispatcherGuard()
    {
        try
        {
            Avalonia.Threading.Dispatcher.UIThread.UnhandledException += (_, e) =>
            {
                Log("avalonia-dispatcher", e.Exception, terminating: false);
                // Handled is set so the UI thread keeps running after the error is logged.
                e.Handled = true;
            };
        }
        catch (Exception ex)
        {
            Log("dispatcher-guard-install", ex, terminating: false);
        }
    }

    /// <summary>
    /// Swallows its own failures so a logging error cannot throw from inside an exception handler.
    /// </summary>
    private static void Log(string source, Exception? ex, bool terminating)
    {
        try
        {
            string where = terminating ? source + ", terminating" : source;
            DesktopLog.Error("unhandled exception (" + where + ")", ex);
        }
        catch
        {
        }
    }
}
