using System.Net;
using System.Net.Sockets;

namespace ZalviRel.Tests;

/// <summary>What the token and local-server tests share: the token's working directory and a free port.</summary>
public static class TestEnvironment
{
    /// <summary>
    /// Moves into the working directory of stubs/token/setup.sh's token (ZALVIREL_TOKEN_WORKDIR of
    /// its env.sh), where the driver probe finds the driver link, until the result is disposed.
    /// </summary>
    public static IDisposable EnterTokenWorkDirectory()
    {
        var previous = Directory.GetCurrentDirectory();
        Directory.SetCurrentDirectory(Environment.GetEnvironmentVariable("ZALVIREL_TOKEN_WORKDIR")
            ?? throw new InvalidOperationException("Run stubs/token/setup.sh and source its env.sh first."));
        return new ReturnTo(previous);
    }

    /// <summary>A loopback port that is free at the time of the call.</summary>
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private sealed class ReturnTo(string directory) : IDisposable
    {
        public void Dispose() => Directory.SetCurrentDirectory(directory);
    }
}
