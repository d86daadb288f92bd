/*
 * Drives redirect signing end to end. An integrator client with an API key creates a session on a
 * loopback host, and the desktop engine fetches its info and opens a dialog. The dialog then
 * either signs with the token or cancels, and the server's record of the session is read back. The
 * constructor starts the host before entering the token working directory and reads the bound
 * address, which every test and helper uses. A third test calls the bridge's redirect route and
 * checks only the error codes it returns for server URLs it refuses or cannot reach.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using ZalviRel.Cades;
using ZalviRel.Desktop.Bridge;
using ZalviRel.Desktop.Bridge.Redirect;
using ZalviRel.Desktop.Bridge.SingleInstance;
using ZalviRel.Desktop.Bridge.Webhook;
using ZalviRel.Desktop.ViewModels;
using ZalviRel.Desktop.Views;
using ZalviRel.Tests.Server;

namespace ZalviRel.Tests.Desktop;

/// <summary>
/// Redirect signing: the example host on 127.0.0.1 and a free port (Kestrel) with an integrator, and
/// the desktop's engine, dialog and client signing on the SoftHSM2 token. The coordinator only
/// takes HTTPS servers on the default port, so the bridge test checks the hand-over up to the
/// server call.
/// </summary>
[Collection("Desktop")]
public sealed class RedirectSignTests : IDisposable
{
    private const string ApiKey = "shop-key";
    private const string Label = "ZalviRel Test";

    /// <summary>
    /// Integrator settings for the host: the API key must match the header the client sends, and
    /// the redirect domain is the one the session's success URL uses.
    /// </summary>
    private readonly SignServerFactory _host = new(
        ("INTEGRATORS:shop:API_KEY", ApiKey),
        ("INTEGRATORS:shop:HMAC_SECRET", "shop-hmac-secret-0123456789abcdefghij"),
        ("INTEGRATORS:shop:REDIRECT_DOMAINS", "shop.example"));
    private readonly HttpClient _integrator;
    private readonly string _serverUrl;
    private readonly IDisposable _workDirectory;

    public RedirectSignTests()
    {
        // The host finds its content root from the test's directory, so it starts before the move.
        _host.UseKestrel(k => k.Listen(IPAddress.Loopback, 0));
        _host.StartServer();
        _workDirectory = TestEnvironment.EnterTokenWorkDirectory();
        // The first address the server reports carries the chosen port; it becomes both the
        // integrator's base address and the server URL handed to the engine.
        _serverUrl = _host.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        _integrator = new HttpClient { BaseAddress = new Uri(_serverUrl) };
        _integrator.DefaultRequestHeaders.Add("X-ZalviRel-Api-Key", ApiKey);
    }

    /// <summary>
    /// Releases the client before the host it talks to, then restores the working directory entered
    /// in the constructor.
    /// </summary>
    public void Dispose()
    {
        _integrator.Dispose();
        _host.Dispose();
        _workDirectory.Dispose();
    }

    [Fact]
    public Task Session_link_opens_the_dialog_and_the_token_signature_completes_the_integrator_session() => DesktopSession.RunAsync(async () =>
    {
        var id = await CreateSessionAsync();
        using var main = new MainWindowViewModel();
        // The engine reads token discovery through a delegate, so it gets the main model's
        // discovery at the moment it needs it.
        var engine = new DialogRedirectSignEngine(() => main.TokenDiscovery);
        var link = ZalviRelProtocolArgs.Parse(["zalvirel://session/" + id]);
        Assert.Equal((ProtocolAction.RedirectSession, id), (link.Action, link.SessionId));

        // FetchInfoAsync reads the session from the server; its result is passed to SignAsync,
        // which opens the dialog.
        var info = await engine.FetchInfoAsync(_serverUrl, id, CancellationToken.None);
        var (signing, dialog) = await OpenDialogAsync(engine, id, info);
        var vm = (RedirectSignViewModel)dialog.DataContext!;
        Assert.Equal(("shop.example", "shop.example - contract.txt"), (vm.OriginLine, vm.DocumentTitle));
        // Picks the token by its label; Single fails if the token is absent or listed twice.
        vm.SelectedToken = vm.Tokens.Single(t => t.Raw.Slot.Token?.Label == Label);
        vm.Pin = "123456";
        await vm.SignCommand.ExecuteAsync(null);

        // The engine's task resolves to the success URL given when the session was created, once
        // the signature has gone through.
        Assert.Equal(RedirectResult.Completed("https://shop.example/done"), await signing);
        var result = await _integrator.GetFromJsonAsync<JsonElement>($"/api/v1/sessions/{id}/result");
        // The result endpoint returns the signed CMS as Base64, which CadesVerifier then checks.
        var cms = Convert.FromBase64String(result.GetProperty("signedContentBase64").GetString()!);
        var verdict = new CadesVerifier().Verify(cms);
        Assert.True(verdict.IsValid);
    });

    [Fact]
    public Task Closing_the_dialog_cancels_the_server_session() => DesktopSession.RunAsync(async () =>
    {
        var id = await CreateSessionAsync();
        using var main = new MainWindowViewModel();
        var engine = new DialogRedirectSignEngine(() => main.TokenDiscovery);

        var (signing, dialog) = await OpenDialogAsync(engine, id, await engine.FetchInfoAsync(_serverUrl, id, CancellationToken.None));
        // Raising the routed Click event on the named Cancel button runs the button's click
        // handlers as a user click would.
        dialog.FindControl<Button>("CancelButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        Assert.Equal(RedirectResult.Cancelled(), await signing);
        // The session status endpoint shows that the server recorded the cancellation, not only
        // the local result.
        var status = await _integrator.GetFromJsonAsync<JsonElement>("/api/v1/sessions/" + id);
        Assert.Equal("Cancelled", status.GetProperty("status").GetString());
    });

    [Fact]
    public async Task Bridge_redirect_route_runs_the_session_against_the_server_it_names()
    {
        // Only localhost is allowed as a server host, and the bridge listens on one free port.
        var options = new BridgeOptions { PortRange = [TestEnvironment.FreePort()], RedirectAllowedServerHosts = ["localhost"] };
        // A null token discovery is enough here because each request below ends with an error
        // before any dialog opens.
        var coordinator = new RedirectSignCoordinator(options, new DialogRedirectSignEngine(() => null));
        await using var bridge = new BridgeHost(options, new WebhookQueue(), BridgeRuntime.Audit,
            services => services.AddSingleton<IRedirectSignService>(coordinator));
        await bridge.StartAsync();
        using var client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{bridge.Port}") };
        // A 64-character session id made of one repeated letter, used for all three requests.
        var sessionId = new string('A', 64);

        // The named server is taken (nothing answers on https://localhost); the default one is not on the allowed list.
        var named = await client.PostAsJsonAsync("/v1/redirect/sign", new { sessionId, serverBaseUrl = "https://localhost" });
        var fallback = await client.PostAsJsonAsync("/v1/redirect/sign", new { sessionId });
        // Points at the loopback host over plain HTTP, which the route refuses with its own error
        // code.
        var plainHttp = await client.PostAsJsonAsync("/v1/redirect/sign", new { sessionId, serverBaseUrl = _serverUrl });

        Assert.Equal((HttpStatusCode.BadGateway, "SESSION_INFO_FAILED"), await ErrorAsync(named));
        Assert.Equal((HttpStatusCode.BadRequest, "SERVER_HOST_NOT_ALLOWED"), await ErrorAsync(fallback));
        Assert.Equal((HttpStatusCode.BadRequest, "SERVER_URL_NOT_HTTPS"), await ErrorAsync(plainHttp));
    }

    /// <summary>
    /// Creates a session as the integrator and returns its id; the assert message carries the
    /// response body when the server refuses.
    /// </summary>
    private async Task<string> CreateSessionAsync()
    {
        var response = await _integrator.PostAsJsonAsync("/api/v1/sessions", new
        {
            documentBase64 = Convert.ToBase64String("ZalviRel redirect document"u8.ToArray()),
            successRedirectUrl = "https://shop.example/done",
            nonce = "n-1",
            documentName = "contract.txt",
            signatureProfile = "CAdES-BES",
        });
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("sessionId").GetString()!;
    }

    /// <summary>Starts the engine's sign and waits for its dialog to open and list the tokens.</summary>
    private async Task<(Task<RedirectResult> Signing, RedirectSignDialog Dialog)> OpenDialogAsync(
        DialogRedirectSignEngine engine, string id, ZalviRel.Desktop.Services.RedirectSessionInfoResult info)
    {
        RedirectSignDialog? dialog = null;
        // Records the dialog when it loads; disposing the subscription removes the class handler,
        // so dialogs loaded later are not captured.
        using var opened = Control.LoadedEvent.AddClassHandler<RedirectSignDialog>((d, _) => dialog = d);
        // The sign task is not awaited here; it stays pending until the dialog signs or is closed,
        // and the caller awaits it.
        var signing = engine.SignAsync(_serverUrl, id, info, CancellationToken.None);
        // Waits until the dialog's model has finished loading and lists at least one token, so the
        // tests can pick one.
        await DesktopSession.UntilAsync(() => dialog?.DataContext is RedirectSignViewModel { IsBusy: false, Tokens.Count: > 0 });
        return (signing, dialog!);
    }

    /// <summary>
    /// Returns the status code and the body's error property; a body that is not JSON or lacks the
    /// property throws.
    /// </summary>
    private static async Task<(HttpStatusCode, string?)> ErrorAsync(HttpResponseMessage response) =>
        (response.StatusCode, (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
}
