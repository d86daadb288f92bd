// Stand-in for the outside trust services (TSA, OCSP responder, CRL distribution point, AIA issuer URL).
// Usage: [--pki DIR] [--port N] [--init] [--basic-user U] [--basic-password P]
//        [--kamusm-customer N] [--kamusm-password P]
// --init makes (or reuses) the PKI, prints its folder and exits; otherwise it serves until Ctrl+C.
using System.Globalization;
using ZalviRel.Stubs.TrustServices;

var settings = new Dictionary<string, string>();
var initOnly = false;
for (var i = 0; i < args.Length; i++)
{
    if (args[i] == "--init")
    {
        initOnly = true;
    }
    else if (args[i].StartsWith("--", StringComparison.Ordinal) && i + 1 < args.Length)
    {
        settings[args[i][2..]] = args[++i];
    }
    else
    {
        Console.Error.WriteLine($"Unknown argument '{args[i]}'. See the top of Program.cs for the options.");
        return 2;
    }
}

var defaults = new TrustServicesOptions();
var pki = TestPki.LoadOrCreate(
    settings.GetValueOrDefault("pki", TestPki.DefaultFolder),
    int.Parse(settings.GetValueOrDefault("port", TestPki.DefaultPort.ToString(CultureInfo.InvariantCulture)), CultureInfo.InvariantCulture));
Console.WriteLine($"PKI folder: {pki.Folder} (PFX password '{TestPki.PfxPassword}'), port {pki.Port}");
if (initOnly)
{
    return 0;
}

using var server = new TrustServicesServer(pki, new TrustServicesOptions
{
    BasicUser = settings.GetValueOrDefault("basic-user", defaults.BasicUser),
    BasicPassword = settings.GetValueOrDefault("basic-password", defaults.BasicPassword),
    KamuSmCustomerId = int.Parse(settings.GetValueOrDefault("kamusm-customer", defaults.KamuSmCustomerId.ToString(CultureInfo.InvariantCulture)), CultureInfo.InvariantCulture),
    KamuSmPassword = settings.GetValueOrDefault("kamusm-password", defaults.KamuSmPassword),
});
server.Start();
Console.WriteLine($"Serving {pki.BaseUrl}: POST tsa, tsa/basic, tsa/kamusm, ocsp; GET crl, ca.crt. Ctrl+C stops.");

using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stop.Cancel();
};
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Cancel();
try
{
    await Task.Delay(Timeout.Infinite, stop.Token);
}
catch (OperationCanceledException)
{
}

return 0;
