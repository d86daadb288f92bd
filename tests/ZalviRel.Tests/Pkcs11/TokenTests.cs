using System.Text;
using ZalviRel.Cades;
using ZalviRel.Exceptions;
using ZalviRel.Pkcs11;
using ZalviRel.Xades;

namespace ZalviRel.Tests.Pkcs11;

/// <summary>
/// Runs against the SoftHSM2 token that stubs/token/setup.sh prepares; the process must start with
/// the environment of its env.sh (SOFTHSM2_CONF, LD_LIBRARY_PATH, ZALVIREL_TOKEN_WORKDIR).
/// Not parallel: the driver probe looks in the current directory.
/// </summary>
[CollectionDefinition(nameof(TokenTests), DisableParallelization = true)]
[Collection(nameof(TokenTests))]
public class TokenTests : IDisposable
{
    private const string Pin = "123456";

    /// <summary>The program starts in the prepared working directory, where the driver link is.</summary>
    private readonly IDisposable _workDirectory = TestEnvironment.EnterTokenWorkDirectory();

    public void Dispose() => _workDirectory.Dispose();

    private static string FindDriver()
    {
        var driver = Assert.Single(Pkcs11Probe.FindInstalled());
        Assert.Equal("AKİS (TÜBİTAK)", driver.Name);
        return driver.Path;
    }

    [Fact]
    public void Token_key_signs_cades_and_xades_that_verify()
    {
        using var module = Pkcs11Module.Load(FindDriver());
        var slot = Assert.Single(module.EnumerateSlots(), s => s.Token?.Label == "ZalviRel Test");

        using var token = module.OpenToken(slot, Pin);
        var certificate = Assert.Single(token.GetCertificates());
        Assert.Equal(Timestamping.TrustServicesStandIn.Pki.Signer.Thumbprint, certificate.Certificate.Thumbprint);
        Assert.True(certificate.HasPrivateKey);
        var signer = token.CreateSigner(certificate);
        var content = Encoding.UTF8.GetBytes("signed on the token");

        var cades = new CadesVerifier().Verify(new CadesSigner().Sign(content, signer));
        Assert.True(cades.IsValid, cades.ErrorMessage);

        // The chain check of XadesVerifier fetches the stand-in's CRL.
        _ = Timestamping.TrustServicesStandIn.Server;
        var xades = new XadesVerifier().Verify(new XadesSigner().Sign(Encoding.UTF8.GetBytes("<doc>token</doc>"), signer));
        Assert.True(xades.IsValid, xades.ErrorMessage);
    }

    [Fact]
    public void Wrong_pin_and_missing_library_are_refused()
    {
        using var module = Pkcs11Module.Load(FindDriver());
        var slot = Assert.Single(module.EnumerateSlots(), s => s.Token?.Label == "ZalviRel Test");

        var wrongPin = Assert.Throws<TokenAccessException>(() => module.OpenToken(slot, "000000"));
        Assert.Contains("CKR_PIN_INCORRECT", wrongPin.Message);

        var missing = Assert.Throws<TokenAccessException>(() => Pkcs11Module.Load("/nonexistent/libpkcs11.so"));
        Assert.Contains("not found", missing.Message);
    }
}
