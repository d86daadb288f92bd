using ZalviRel.Stubs.TrustServices;

namespace ZalviRel.Tests.Timestamping;

/// <summary>
/// Starts the trust-services stand-in in-process once per test run, on the port its PKI was made
/// for (the PKI in ZALVIREL_STUB_PKI or $HOME/.zalvirel-stub-pki, whose root the setup trusts).
/// </summary>
public static class TrustServicesStandIn
{
    private static readonly Lazy<TrustServicesServer> Started = new(() =>
    {
        var server = new TrustServicesServer(TestPki.LoadOrCreate(TestPki.DefaultFolder));
        server.Start();
        return server;
    });

    public static TrustServicesServer Server => Started.Value;

    public static TestPki Pki => Server.Pki;
}
