/*
 * Static logging facade for the desktop app. Initialize sets the shared file writer. Each event
 * helper builds a key=value message and passes it through Info, Warn, Debug or Error to Write.
 * Write stamps the line with time, level and thread id, then sends it to both the writer and
 * Trace. Paths, origins, session ids and certificate subjects go through LogRedaction before they
 * reach the line, and lines written before Initialize reach only Trace.
 */
using System.Globalization;

namespace ZalviRel.Desktop.Diagnostics;

internal static class DesktopLog
{
    /// <summary>
    /// Shared writer set by Initialize. While it is null, Write still reaches Trace but nothing
    /// goes to a file.
    /// </summary>
    private static FileLogWriter? _writer;

    public static FileLogWriter? Writer => _writer;

    /// <summary>
    /// Falls back to the default log folder when Initialize has not run, so callers can show or
    /// open that folder in either case.
    /// </summary>
    public static string Directory => _writer?.Directory ?? FileLogWriter.DefaultDirectory();

    /// <summary>
    /// Passing null creates a writer on the default folder with default retention and size limits.
    /// Calling again replaces the shared writer.
    /// </summary>
    public static void Initialize(FileLogWriter? writer = null)
    {
        _writer = writer ?? new FileLogWriter();
    }

    public static void Info(string message) => Write("INF", message);

    public static void Warn(string message) => Write("WRN", message);

    public static void Debug(string message) => Write("DBG", message);

    /// <summary>
    /// With an exception, two ERR lines are written: the message with the exception type and text,
    /// then the stack trace with line breaks turned into " | " so it stays on one line. A null
    /// stack trace is written as "(none)".
    /// </summary>
    public static void Error(string message, Exception? ex = null)
    {
        Write("ERR", ex == null ? message : $"{message} :: {ex.GetType().Name}: {ex.Message}");
        if (ex != null)
        {
            Write("ERR", "stacktrace: " + (ex.StackTrace ?? "(none)").Replace(Environment.NewLine, " | "));
        }
    }

    /// <summary>
    /// Builds one line of local time to the millisecond, level tag, managed thread id and message,
    /// such as "… [INF] [t7] shutdown requested". Debug lines are not filtered here, so DBG entries
    /// always reach the file.
    /// </summary>
    public static void Write(string level, string message)
    {
        string ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        int tid = Environment.CurrentManagedThreadId;
        string line = $"{ts} [{level}] [t{tid}] {message}";

        _writer?.WriteLine(line);

        // A failing trace listener is swallowed so logging never throws into the caller.
        try
        {
            System.Diagnostics.Trace.WriteLine(line);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Example: version "1.2" with the bridge enabled and no installed updater gives "startup
    /// version=1.2 bridge=on updater=inert".
    /// </summary>
    public static void Startup(string version, bool bridgeEnabled, bool updaterActive)
        => Info($"startup version={version} bridge={(bridgeEnabled ? "on" : "off")} " +
                $"updater={(updaterActive ? "installed" : "inert")}");

    /// <summary>
    /// A null port logs that the bridge is not listening instead of an address.
    /// </summary>
    public static void BridgeBound(int? port)
        => Info(port is int p ? $"bridge listening 127.0.0.1:{p}" : "bridge not listening");

    public static void BridgeStartFailed(Exception ex)
        => Error("bridge host failed to start", ex);

    public static void BridgeToggled(bool enabled)
        => Info("bridge toggled -> " + (enabled ? "on" : "off"));

    public static void Shutdown()
        => Info("shutdown requested");

    public static void Tray(string action)
        => Info("tray action=" + action);

    public static void ProtocolArgs(string action, string? detail = null)
        => Info("protocol args action=" + action + " detail=" + (detail ?? "(none)"));

    public static void UpdateCheckStart(bool manual)
        => Info($"update check start (manual={manual})");

    public static void UpdateUpToDate()
        => Info("update check: already up to date");

    public static void UpdateDownloadStart(string version)
        => Info("update download start v" + version);

    /// <summary>
    /// Progress goes out at DBG level, unlike the other update events, so per-percent lines stand
    /// apart from the milestones.
    /// </summary>
    public static void UpdateDownloadProgress(string version, int percent)
        => Debug($"update download v{version} {percent}%");

    public static void UpdateDownloaded(string version)
        => Info("update staged v" + version + " (awaiting restart)");

    public static void UpdateApplyStart(string version)
        => Info("update apply+restart v" + version);

    public static void UpdateDeferredBusy()
        => Warn("update apply deferred: a signing is in flight");

    public static void UpdateCheckSkippedBusy(bool manual)
        => Info($"update check skipped: another check is already running (manual={manual})");

    public static void UpdateError(string phase, Exception ex)
        => Error("update " + phase + " failed", ex);

    public static void SignQueueStart(int fileCount, string format)
        => Info($"sign.queue start files={fileCount} format={format}");

    /// <summary>
    /// Only the file name, capped at 80 characters, is kept from the path.
    /// </summary>
    public static void SignFileStart(string path, long bytes)
        => Info($"sign.file start name={LogRedaction.FileName(path)} bytes={bytes}");

    public static void SignFileDone(string path, long elapsedMs, string format)
        => Info($"sign.file done name={LogRedaction.FileName(path)} format={format} elapsed={elapsedMs}ms");

    public static void SignFileFailed(string path, Exception ex)
        => Error("sign.file failed name=" + LogRedaction.FileName(path), ex);

    public static void BridgeIntent(string origin, string format, long bytes)
        => Info($"bridge.intent origin={LogRedaction.Origin(origin)} format={format} bytes={bytes}");

    public static void BridgeIntentResult(bool approved, string? error)
        => Info($"bridge.intent result approved={approved} error={error ?? "(none)"}");

    public static void RedirectStart(string sessionId, string via)
        => Info("redirect.start sid=" + LogRedaction.SessionId(sessionId) + " via=" + via);

    public static void RedirectValidationFailed(string sessionId, string code)
        => Warn("redirect.validation-failed sid=" + LogRedaction.SessionId(sessionId) + " code=" + code);

    public static void RedirectBusy(string sessionId)
        => Warn("redirect.busy sid=" + LogRedaction.SessionId(sessionId) + " (single-flight gate held)");

    public static void RedirectInfo(string sessionId, string origin, string? status)
        => Info($"redirect.info sid={LogRedaction.SessionId(sessionId)} " +
                $"origin={LogRedaction.Origin(origin)} status={status ?? "(none)"}");

    /// <summary>
    /// Only the CN part of the certificate subject is logged, or a marker when the subject has
    /// none.
    /// </summary>
    public static void RedirectCertSelected(string sessionId, string? subject)
        => Info("redirect.cert sid=" + LogRedaction.SessionId(sessionId) + " cn=" + LogRedaction.CertCommonName(subject));

    public static void RedirectPrepareDone(string sessionId, long elapsedMs, string? algorithm)
        => Info($"redirect.prepare done sid={LogRedaction.SessionId(sessionId)} " +
                $"alg={algorithm ?? "(none)"} elapsed={elapsedMs}ms");

    public static void RedirectTokenSignDone(string sessionId, long elapsedMs)
        => Info($"redirect.token-sign done sid={LogRedaction.SessionId(sessionId)} elapsed={elapsedMs}ms");

    public static void RedirectCompleteDone(string sessionId, long elapsedMs)
        => Info($"redirect.complete done sid={LogRedaction.SessionId(sessionId)} elapsed={elapsedMs}ms");

    public static void RedirectResult(string sessionId, bool success, string status, string? error)
        => Info($"redirect.result sid={LogRedaction.SessionId(sessionId)} success={success} " +
                $"status={status} error={error ?? "(none)"}");

    public static void RedirectCancelled(string sessionId)
        => Info("redirect.cancelled sid=" + LogRedaction.SessionId(sessionId));

    public static void TokensDiscovered(int driverCount, int tokenCount)
        => Info($"tokens.discovered drivers={driverCount} tokens={tokenCount}");

    public static void TokenError(string phase, Exception ex)
        => Error("token " + phase + " failed", ex);

    /// <summary>
    /// Written at DBG level with the outcome name that WindowActivator passes in.
    /// </summary>
    public static void DialogForeground(string outcome)
        => Debug("dialog.foreground outcome=" + outcome);
}
