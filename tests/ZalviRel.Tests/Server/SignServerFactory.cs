using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

namespace ZalviRel.Tests.Server;

/// <summary>
/// The example host (examples/SignServer) in the ASP.NET test host, with a certificate folder
/// holding <see cref="TestCertificates.Signer"/> as alias "signer" and the given ZALVIREL settings.
/// </summary>
internal sealed class SignServerFactory(params (string Key, string Value)[] settings) : WebApplicationFactory<Program>
{
    public string CertsPath { get; } = Directory.CreateTempSubdirectory("zalvirel-certs-").FullName;

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        if (!settings.Any(s => s.Key == "CERTS_PATH"))
        {
            File.WriteAllBytes(Path.Combine(CertsPath, "signer.pfx"), TestCertificates.Signer.Export(X509ContentType.Pfx, "pfx-pass"));
            builder.UseSetting("ZALVIREL:CERTS_PATH", CertsPath);
            builder.UseSetting("ZALVIREL:CERT_PASSWORD:SIGNER", "pfx-pass");
        }

        foreach (var (key, value) in settings)
        {
            builder.UseSetting("ZALVIREL:" + key, value);
        }
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (Directory.Exists(CertsPath))
        {
            Directory.Delete(CertsPath, recursive: true);
        }
    }
}
