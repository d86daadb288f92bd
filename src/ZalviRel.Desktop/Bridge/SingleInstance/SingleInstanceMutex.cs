/*
 * Keeps one running copy of the desktop program per user and lets later starts hand their
 * command-line arguments to it. On Windows a named local mutex decides which copy owns the slot,
 * and the owner listens on a named pipe. On other systems an exclusively opened lock file decides,
 * and the owner listens on a Unix domain socket next to it. Callers run TryAcquire first; if it
 * returns false, ForwardToRunningInstance sends the arguments as versioned JSON, and the owner's
 * background listener decodes them and raises IncomingArgs. Dispose stops the listener and lets go
 * of the mutex or lock file.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ZalviRel.Desktop.Diagnostics;

namespace ZalviRel.Desktop.Bridge.SingleInstance;

public sealed class SingleInstanceMutex : IDisposable
{
    /// <summary>
    /// Raised from the background listener task, not the thread that called TryAcquire, so handlers
    /// that touch the UI must marshal. Only messages that ParseMessage accepts reach it.
    /// </summary>
    public event Action<string[]>? IncomingArgs;

    /// <summary>
    /// The "Local\" prefix keeps the mutex inside the current session, and the per-user suffix
    /// keeps different users apart.
    /// </summary>
    private const string MutexPrefix = @"Local\zalvirel-desktop-";
    private const string PipePrefix = "zalvirel-desktop-ipc-";
    /// <summary>
    /// ParseMessage drops messages whose Version is lower than this and accepts equal or higher
    /// ones.
    /// </summary>
    private const int IpcVersion = 1;

    /// <summary>
    /// Used as the pipe connect timeout on Windows and as the socket send and receive timeout on
    /// Unix.
    /// </summary>
    private static readonly TimeSpan PipeConnectTimeout = TimeSpan.FromSeconds(3);

    private readonly string _mutexName;
    private readonly string _pipeName;
    private readonly string _socketPath;
    private Mutex? _mutex;
    private bool _ownsMutex;
    private CancellationTokenSource? _listenerCts;
    private Task? _listenerTask;
    private FileStream? _lockFile;

    public SingleInstanceMutex()
        : this(GetUserSuffix())
    {
    }

    private SingleInstanceMutex(string suffix)
    {
        _mutexName = MutexPrefix + suffix;
        _pipeName = PipePrefix + suffix;
        // The lock file path is built from this one by appending ".lock", so the socket and its
        // lock sit side by side in the home folder.
        _socketPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".zalvirel-desktop-" + suffix + ".sock");
    }

    /// <summary>
    /// Builds an instance with a given suffix in place of the per-user one, which changes the
    /// mutex, pipe and socket names together.
    /// </summary>
    internal static SingleInstanceMutex CreateWithSuffix(string suffix)
    {
        return new SingleInstanceMutex(suffix);
    }

    public bool TryAcquire()
    {
        if (OperatingSystem.IsWindows())
            return TryAcquireWindows();
        return TryAcquireUnix();
    }

    public bool ForwardToRunningInstance(string[] args)
    {
        var message = BuildMessage(args);
        if (OperatingSystem.IsWindows())
            return ForwardWindows(message);
        return ForwardUnix(message);
    }

    public void Dispose()
    {
        // Cancelling first unblocks a pending accept or connection wait. The wait is capped at two
        // seconds, and the exception it raises for a cancelled task is swallowed.
        _listenerCts?.Cancel();
        try { _listenerTask?.Wait(TimeSpan.FromSeconds(2)); }
        catch { }
        _listenerCts?.Dispose();
        _listenerCts = null;

        if (OperatingSystem.IsWindows())
        {
            if (_ownsMutex)
            {
                // ReleaseMutex only runs when this instance took ownership, and any exception it
                // throws is ignored so the handle is still disposed.
                try { _mutex?.ReleaseMutex(); }
                catch { }
            }
            _mutex?.Dispose();
            _mutex = null;
        }
        else
        {
            // Closing the lock file frees the exclusive open, so the next start can acquire it.
            // Removing the socket file clears the path for that next copy.
            _lockFile?.Dispose();
            _lockFile = null;
            try { File.Delete(_socketPath); }
            catch { }
        }
    }

    // -----------------------------------------------------------------
    //  Windows
    // -----------------------------------------------------------------

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private bool TryAcquireWindows()
    {
        // Creating the mutex does not take it. The zero-timeout WaitOne below tests ownership
        // without blocking.
        _mutex = new Mutex(initiallyOwned: false, _mutexName, out _);
        try
        {
            _ownsMutex = _mutex.WaitOne(0, false);
        }
        catch (AbandonedMutexException)
        {
            // An abandoned mutex means the last owner exited without releasing it. Ownership
            // passes to this thread anyway, so it counts as acquired.
            _ownsMutex = true;
        }

        if (!_ownsMutex)
        {
            _mutex.Dispose();
            _mutex = null;
            return false;
        }

        StartPipeListener();
        return true;
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private void StartPipeListener()
    {
        _listenerCts = new CancellationTokenSource();
        var ct = _listenerCts.Token;
        var pipeName = _pipeName;

        _listenerTask = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                NamedPipeServerStream? server = null;
                try
                {
                    // With at most one server instance, connections are handled one at a time. A
                    // fresh server stream is created on each pass after the last one is disposed.
                    server = new NamedPipeServerStream(
                        pipeName,
                        PipeDirection.In,
                        maxNumberOfServerInstances: 1,
                        PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous);

                    await server.WaitForConnectionAsync(ct).ConfigureAwait(false);

                    await ReceiveMessageAsync(server, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception)
                {
                    // Pauses so a repeated failure does not spin. If cancellation lands during the
                    // delay, its exception leaves the loop and ends the task, which Dispose's
                    // capped wait tolerates.
                    await Task.Delay(500, ct).ConfigureAwait(false);
                }
                finally
                {
                    server?.Dispose();
                    server = null;
                }
            }
        }, ct);
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private bool ForwardWindows(string json)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", _pipeName, PipeDirection.Out, PipeOptions.None);
            // Throws a TimeoutException after three seconds when no owner is listening, and that
            // becomes a false return.
            client.Connect((int)PipeConnectTimeout.TotalMilliseconds);
            using var writer = new StreamWriter(client, Encoding.UTF8, leaveOpen: true);
            writer.Write(json);
            writer.Flush();
            // Blocks until the server has read the bytes. Disposing the client afterwards closes
            // the pipe, which ends the server's ReadToEndAsync.
            client.WaitForPipeDrain();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    // -----------------------------------------------------------------
    //  Unix (macOS / Linux)
    // -----------------------------------------------------------------

    private bool TryAcquireUnix()
    {
        var lockPath = _socketPath + ".lock";
        try
        {
            // FileShare.None makes the open exclusive, so a second copy gets an IOException and
            // returns false. Acquisition still succeeds even if the socket listener then fails to
            // bind.
            _lockFile = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            StartUnixSocketListener();
            return true;
        }
        catch (IOException)
        {
            return false;
        }
    }

    private void StartUnixSocketListener()
    {
        // This copy holds the lock, so a socket file left at the path is from a copy that ended
        // without Dispose.
        try { File.Delete(_socketPath); }
        catch { }

        var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        try
        {
            listener.Bind(new UnixDomainSocketEndPoint(_socketPath));
            // Allows up to four pending connections while one message is being read.
            listener.Listen(4);
        }
        catch (SocketException ex)
        {
            // The program still runs, only a second start cannot hand its arguments over.
            listener.Dispose();
            DesktopLog.Warn("single-instance socket listener failed: " + ex.Message);
            return;
        }

        _listenerCts = new CancellationTokenSource();
        var ct = _listenerCts.Token;

        _listenerTask = Task.Run(async () =>
        {
            using (listener)
            {
                while (!ct.IsCancellationRequested)
                {
                    try
                    {
                        using var connection = await listener.AcceptAsync(ct).ConfigureAwait(false);
                        // The stream does not own the socket. The connection's own using closes it
                        // after the read, and that close is the signal ForwardUnix waits for.
                        using var stream = new NetworkStream(connection, ownsSocket: false);
                        await ReceiveMessageAsync(stream, ct).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                    catch (Exception)
                    {
                        // The pause keeps repeated socket failures from spinning the loop.
                        await Task.Delay(500, ct).ConfigureAwait(false);
                    }
                }
            }
        }, ct);
    }

    private bool ForwardUnix(string message)
    {
        try
        {
            using var client = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            // Bounds both the send and the wait for the close to three seconds. A timeout returns
            // false even if the message already arrived.
            client.SendTimeout = client.ReceiveTimeout = (int)PipeConnectTimeout.TotalMilliseconds;
            // Throws at once when no copy listens on the path, which leads to a false return.
            client.Connect(new UnixDomainSocketEndPoint(_socketPath));
            client.Send(Encoding.UTF8.GetBytes(message));
            // Half-closing the send side gives the listener's ReadToEndAsync its end of stream;
            // without it, that read would not finish.
            client.Shutdown(SocketShutdown.Send);
            // The listener closes the connection once it has read the message, so waiting for that
            // lets the sending process exit without the message being lost.
            client.Receive(new byte[1]);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    // -----------------------------------------------------------------
    //  Shared helpers
    // -----------------------------------------------------------------

    private async Task ReceiveMessageAsync(Stream connection, CancellationToken ct)
    {
        using var reader = new StreamReader(connection, Encoding.UTF8, leaveOpen: true);
        // Reads until the sender closes or half-closes, so each connection carries exactly one
        // message with no length prefix.
        var json = await reader.ReadToEndAsync(ct).ConfigureAwait(false);
        var args = ParseMessage(json);

        if (args != null)
            IncomingArgs?.Invoke(args);
    }

    private static string BuildMessage(string[] args)
    {
        var msg = new IpcMessage { Version = IpcVersion, Args = args };
        return JsonSerializer.Serialize(msg);
    }

    private static string[]? ParseMessage(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            var msg = JsonSerializer.Deserialize<IpcMessage>(json);
            // A JSON null literal gives a null msg, which makes the comparison false and the
            // message is dropped.
            if (msg?.Version >= IpcVersion && msg.Args != null)
                return msg.Args;
        }
        catch (JsonException)
        {
        }
        return null;
    }

    private static string GetUserSuffix()
    {
        string sid;
        // On Windows the account SID is used, falling back to the user name if it cannot be read.
        // On other systems the UID variable comes first, then LOGNAME, then the user name.
        if (OperatingSystem.IsWindows())
        {
            try { sid = WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName; }
            catch { sid = Environment.UserName; }
        }
        else
        {
            return Environment.GetEnvironmentVariable("UID")
                ?? Environment.GetEnvironmentVariable("LOGNAME")
                ?? Environment.UserName;
        }
        return sid;
    }

    /// <summary>
    /// Serialized with default System.Text.Json options, so both sides must use the exact property
    /// names Version and Args.
    /// </summary>
    private sealed class IpcMessage
    {
        public int Version { get; set; }
        public string[]? Args { get; set; }
    }
}
