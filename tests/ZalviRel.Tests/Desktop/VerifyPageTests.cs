/*
 * Checks the Verify page with a detached CAdES signature, which is valid until its content file
 * changes, and with XAdES signatures, where only the one whose certificate chains to the
 * TrustServicesStandIn root is accepted. Each result is read after the verify command and queued
 * dispatcher work finish, from the page's validity, summary, signer details and the main status
 * text.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Avalonia.Threading;
using ZalviRel.Abstractions;
using ZalviRel.Cades;
using ZalviRel.Desktop.ViewModels;
using ZalviRel.Tests.Timestamping;
using ZalviRel.Xades;

namespace ZalviRel.Tests.Desktop;

[Collection("Desktop")]
public sealed class VerifyPageTests
{
    [Fact]
    public Task Verify_page_checks_a_detached_p7s_against_its_content() => DesktopSession.RunAsync(async () =>
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var content = Path.Combine(dir, "letter.txt");
        File.WriteAllText(content, "ZalviRel detached content");
        var p7s = content + ".p7s";
        // Detached mode leaves the content out of the .p7s, so the page needs DetachedContentPath
        // to check the digest.
        File.WriteAllBytes(p7s, new CadesSigner(new CadesSignerOptions { Detached = true })
            .Sign(File.ReadAllBytes(content), TestCertificates.Signer));

        using var main = new MainWindowViewModel();
        var verify = (VerifyViewModel)main.Pages.Single(p => p.Tag == "Verify").View;
        verify.SetFileCommand.Execute(p7s);
        verify.DetachedContentPath = content;
        await verify.VerifyCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();

        Assert.True(verify.IsValid, verify.Summary);
        Assert.Equal("Doğrulama: geçerli", main.StatusText);
        var signer = Assert.Single(verify.Signers);
        Assert.Equal("ZalviRel Test Signer", signer.DisplayName);
        Assert.True(signer.SignatureValid && signer.DigestValid && signer.EssValid);
        Assert.Equal("Zaman damgası yok", signer.TsaSummary);

        // Rewriting the content breaks the digest while the signature file stays the same, so
        // running the same command again reports the signature as invalid.
        File.WriteAllText(content, "changed", Encoding.UTF8);
        await verify.VerifyCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();
        Assert.False(verify.IsValid);
        Assert.Equal("Doğrulama: geçersiz", main.StatusText);
    });

    [Fact]
    public Task Verify_page_takes_an_xml_signature_only_under_a_trusted_certificate() => DesktopSession.RunAsync(async () =>
    {
        using var main = new MainWindowViewModel();
        var verify = (VerifyViewModel)main.Pages.Single(p => p.Tag == "Verify").View;
        var dir = Directory.CreateTempSubdirectory().FullName;

        async Task<bool> VerifyXmlAsync(string name, X509Certificate2 certificate)
        {
            var xml = Path.Combine(dir, name);
            // Each call signs the same XML with the given certificate and reuses one page
            // instance, so IsValid reflects only the latest file.
            File.WriteAllBytes(xml, new XadesSigner().Sign("<invoice><total>12.50</total></invoice>"u8.ToArray(), new X509CertificateSigner(certificate)));
            verify.SetFileCommand.Execute(xml);
            await verify.VerifyCommand.ExecuteAsync(null);
            Dispatcher.UIThread.RunJobs();
            return verify.IsValid;
        }

        // The stand-in's signer chains to its trusted root (its CRL comes from the stand-in); a
        // self-signed certificate vouches only for itself.
        _ = TrustServicesStandIn.Server;
        Assert.True(await VerifyXmlAsync("stand-in.xml", TrustServicesStandIn.Pki.Signer), verify.Summary);
        Assert.False(await VerifyXmlAsync("self-signed.xml", TestCertificates.Signer), verify.Summary);
        Assert.Equal("Doğrulama: geçersiz", main.StatusText);
    });
}
