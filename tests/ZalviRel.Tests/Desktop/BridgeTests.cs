/*
 * Drives the desktop's loopback HTTP bridge end to end inside a running desktop session: status
 * and whoami, token listing and signing, the approval dialog, webhook delivery and discovery, CORS
 * and rate limits, the developer page, and turning the bridge off and on from Settings.
 * StartBridgeAsync builds a BridgeHost on a single free port with the shared App.BridgeAudit log.
 * JsonAsync and FromOrigin shape requests and check answers. AnswerInDialogAsync catches the
 * approval dialog through Avalonia's Loaded class event and answers it. Each test body runs
 * through DesktopSession.RunAsync. Tests that change program settings reset them, because the
 * session and its settings are shared.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Avalonia.Controls;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using ZalviRel.Abstractions;
using ZalviRel.Cades;
using ZalviRel.Desktop;
using ZalviRel.Desktop.Bridge;
using ZalviRel.Desktop.Bridge.Webhook;
using ZalviRel.Desktop.Services;
using ZalviRel.Desktop.ViewModels;
using ZalviRel.Desktop.Views;
using ZalviRel.Pades;
using ZalviRel.Tests.Timestamping;
using ZalviRel.Xades;

namespace ZalviRel.Tests.Desktop;

/// <summary>
/// The desktop's loopback bridge, started as App starts it (BridgeHost with the settings' options,
/// the webhook queue and the shared audit log) on a free port, against the SoftHSM2 token of
/// stubs/token/setup.sh (the process starts with its env.sh, in the token's working directory).
/// </summary>
[Collection("Desktop")]
public sealed class BridgeTests : IDisposable
{
    private const string Portal = "https://portal.example";

    /// <summary>
    /// xUnit builds a new instance for each test and disposes it afterwards, so every test runs in
    /// the token's working directory and leaves it again in Dispose.
    /// </summary>
    private readonly IDisposable _workDirectory = TestEnvironment.EnterTokenWorkDirectory();

    public void Dispose() => _workDirectory.Dispose();

    private static async Task<(BridgeHost Host, HttpClient Http)> StartBridgeAsync(BridgeOptions? options = null, WebhookQueue? queue = null)
    {
        options ??= new BridgeOptions();
        // The caller's options object is changed here. With a single port in the range, the host
        // can only bind that port.
        options.PortRange = [TestEnvironment.FreePort()];
        // Every host here writes to the same audit log as the program's own bridge. That is why
        // the last test clears it before reading entries.
        var host = new BridgeHost(options, queue ?? new WebhookQueue(), App.BridgeAudit);
        await host.StartAsync();
        // Port is read only after StartAsync, once the host has bound it.
        return (host, new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{host.Port}") });
    }

    private static async Task<JsonElement> JsonAsync(HttpResponseMessage response, HttpStatusCode expected = HttpStatusCode.OK)
    {
        var text = await response.Content.ReadAsStringAsync();
        // The failure message includes the status and the body text, so a failed test shows the
        // bridge's error JSON. A body that is not JSON throws in Parse.
        Assert.True(response.StatusCode == expected, $"{(int)response.StatusCode}: {text}");
        return JsonDocument.Parse(text).RootElement;
    }

    private static HttpRequestMessage FromOrigin(HttpMethod method, string path, string origin, object? body = null)
    {
        // A null body leaves GET and OPTIONS requests without content.
        var request = new HttpRequestMessage(method, path) { Content = body is null ? null : JsonContent.Create(body) };
        request.Headers.Add("Origin", origin);
        return request;
    }

    /// <summary>
    /// Sends a signing request and answers the approval dialog the running program opens for it:
    /// the token with its PIN, or closing the dialog.
    /// </summary>
    private static async Task<HttpResponseMessage> AnswerInDialogAsync(Task<HttpResponseMessage> request, bool approve = true)
    {
        BridgeSigningDialog? dialog = null;
        // The handler records any BridgeSigningDialog that loads. Disposing the subscription on
        // return keeps this lambda from catching dialogs opened by later calls.
        using var opened = Control.LoadedEvent.AddClassHandler<BridgeSigningDialog>((d, _) => dialog = d);
        // The dialog is used only once it is idle and its token list is filled. Selecting earlier
        // would find no token.
        await DesktopSession.UntilAsync(() => dialog?.DataContext is BridgeSigningDialogViewModel { IsBusy: false, Tokens.Count: > 0 });
        var vm = (BridgeSigningDialogViewModel)dialog!.DataContext!;
        if (approve)
        {
            // Single throws unless exactly one token carries this label.
            vm.SelectedToken = vm.Tokens.Single(t => t.Raw.Slot.Token?.Label == "ZalviRel Test");
            vm.Pin = "123456";
            await vm.SignCommand.ExecuteAsync(null);
        }
        else
        {
            // Closing without signing is the rejection path; the bridge then answers 403 with
            // user_rejected.
            dialog.Close();
        }
        // The request is awaited only after the dialog is answered, because the bridge holds the
        // response until then.
        return await request;
    }

    /// <summary>
    /// The Settings page's view is taken as the settings view model. Single throws unless exactly
    /// one page has that tag.
    /// </summary>
    private static SettingsViewModel ProgramSettings => (SettingsViewModel)DesktopSession.Program.Pages.Single(p => p.Tag == "Settings").View;

    [Fact]
    public Task Bridge_answers_status_whoami_and_signs_on_the_token_with_cades_xades_and_sign_hash() => DesktopSession.RunAsync(async () =>
    {
        var (host, http) = await StartBridgeAsync();
        await using var _ = host;

        // The status route needs no Origin and reports the port the host actually bound.
        var status = await JsonAsync(await http.GetAsync("/api/status"));
        Assert.True(status.GetProperty("running").GetBoolean());
        Assert.Equal(host.Port, status.GetProperty("port").GetInt32());
        // Default BridgeOptions accept the portal origin and reject other.example, so whoami
        // reflects the allowed-origin list.
        Assert.True((await JsonAsync(await http.SendAsync(FromOrigin(HttpMethod.Get, "/api/whoami", Portal)))).GetProperty("allowedOrigin").GetBoolean());
        Assert.False((await JsonAsync(await http.SendAsync(FromOrigin(HttpMethod.Get, "/api/whoami", "https://other.example")))).GetProperty("allowedOrigin").GetBoolean());

        var driver = (await JsonAsync(await http.GetAsync("/v1/tokens"))).GetProperty("drivers")[0];
        var slot = driver.GetProperty("slots").EnumerateArray().Single(s => s.GetProperty("tokenLabel").GetString() == "ZalviRel Test");
        // One anonymous object carries driver, slot and PIN, and both the certificate request and
        // every signing request reuse it.
        var token = new { driverPath = driver.GetProperty("driverPath").GetString(), slotId = slot.GetProperty("slotId").GetUInt64(), pin = "123456" };
        var certs = await JsonAsync(await http.PostAsJsonAsync("/v1/tokens/certificates", token));
        var cert = certs.GetProperty("certificates")[0];
        // The CKA_ID from the certificate listing picks the key used on the token for every later
        // signing call.
        var ckaId = cert.GetProperty("ckaId").GetString();

        var content = "<belge>Bridge</belge>"u8.ToArray();
        // Detached defaults to true. documentUri is what the detached XAdES reference points to,
        // and the check on belge.xml relies on it.
        async Task<byte[]> SignAsync(string algorithm, string? variant = null, bool detached = true) =>
            Convert.FromBase64String((await JsonAsync(await http.PostAsJsonAsync("/v1/tokens/sign", new
            {
                token.driverPath, token.slotId, token.pin, ckaId, contentBase64 = Convert.ToBase64String(content),
                algorithm, detached, xadesVariant = variant, documentUri = "https://portal.example/belge.xml",
            }))).GetProperty("signatureBase64").GetString()!);

        Assert.True(new CadesVerifier().Verify(await SignAsync("CAdES-BES", detached: false)).IsValid);
        // A detached CAdES signature verifies only when the same content bytes are given back.
        Assert.True(new CadesVerifier().Verify(await SignAsync("CAdES-BES"), content).IsValid);
        Assert.True(new XadesVerifier().Verify(await SignAsync("XAdES", "Enveloped")).IsValid);
        Assert.True(new XadesVerifier().Verify(await SignAsync("XAdES", "Enveloping")).IsValid);
        Assert.Contains("belge.xml", Encoding.UTF8.GetString(await SignAsync("XAdES", "Detached")));

        var signedHash = await JsonAsync(await http.PostAsJsonAsync("/v1/tokens/sign-hash", new
        {
            token.driverPath, token.slotId, token.pin, ckaId, dataToSignBase64 = Convert.ToBase64String(content),
        }));
        using var signer = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(signedHash.GetProperty("certificateBase64").GetString()!));
        // The raw content was sent, and the signature verifies as RSA PKCS#1 v1.5 over SHA-256 of
        // it, so this route hashes the data itself before signing.
        Assert.True(signer.GetRSAPublicKey()!.VerifyData(content, Convert.FromBase64String(signedHash.GetProperty("signatureBase64").GetString()!),
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    });

    [Fact]
    public Task Bridge_sign_asks_in_the_approval_dialog_and_answers_the_signed_content_or_user_rejected() => DesktopSession.RunAsync(async () =>
    {
        var main = DesktopSession.Program;
        // Making this TSA active lets the cades-t format get a timestamp from
        // TrustServicesStandIn's server.
        main.Settings.AddOrUpdateTsa(new TimestampAuthorityConfig { Name = "Stand-in TSA", Url = TrustServicesStandIn.Server.TsaUrl.ToString() });
        main.Settings.Current.ActiveTimestampAuthority = "Stand-in TSA";
        var (host, http) = await StartBridgeAsync();
        await using var _ = host;

        var text = Convert.ToBase64String("Bridge ile imzalanacak metin"u8);
        var pdf = Convert.ToBase64String(PdfComposer.ComposeFromText("Rapor", "Bridge"));
        var xml = Convert.ToBase64String("<belge>Bridge</belge>"u8);
        // Each tuple holds the requested format, its base64 content and the format name /v1/verify
        // must report. cades-t reports plain CAdES, with a timestamp on its signer.
        foreach (var (format, content, verified) in new[] { ("cades", text, "CAdES"), ("cades-t", text, "CAdES"), ("pades", pdf, "PAdES"), ("xades", xml, "XAdES") })
        {
            var signed = await JsonAsync(await AnswerInDialogAsync(http.PostAsJsonAsync("/api/sign", new { contentBase64 = content, format })));
            var verdict = await JsonAsync(await http.PostAsJsonAsync("/v1/verify", new { content = signed.GetProperty("signedContentBase64").GetString() }));
            Assert.Equal((true, verified), (verdict.GetProperty("isValid").GetBoolean(), verdict.GetProperty("format").GetString()));
            // Only cades-t may carry a timestamp object on its first signer; every other format
            // must not.
            Assert.Equal(format == "cades-t", verdict.GetProperty("signers")[0].GetProperty("timestamp").ValueKind == JsonValueKind.Object);
        }

        var rejected = await JsonAsync(await AnswerInDialogAsync(http.PostAsJsonAsync("/api/sign", new { contentBase64 = text, format = "cades" }), approve: false), HttpStatusCode.Forbidden);
        Assert.Equal("user_rejected", rejected.GetProperty("error").GetString());
        // Bad base64 is refused with 400 before any dialog opens, so this request is not routed
        // through AnswerInDialogAsync.
        var bad = await JsonAsync(await http.PostAsJsonAsync("/api/sign", new { contentBase64 = "not base64!", format = "cades" }), HttpStatusCode.BadRequest);
        Assert.Equal("invalid_base64", bad.GetProperty("error").GetString());
    });

    /// <summary>
    /// An https receiver on 127.0.0.1 ("localhost"), its certificate issued by the trust-services
    /// stand-in's root, which the machine trusts. It serves the webhook spec at /spec (its hook at
    /// /hook) and /spec-fail (its hook at /hook-fail, which always answers 500).
    /// </summary>
    private sealed class WebhookReceiver : IAsyncDisposable
    {
        /// <summary>
        /// The spec hands this secret to the bridge, and the test uses it to recompute the expected
        /// HMAC header.
        /// </summary>
        public const string HmacSecret = "receiver-hmac-secret";

        private readonly WebApplication _app;

        public WebhookReceiver()
        {
            var root = TrustServicesStandIn.Pki.Root;
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var san = new SubjectAlternativeNameBuilder();
            san.AddDnsName("localhost");
            request.CertificateExtensions.Add(san.Build());
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
            // A random 16-byte serial keeps each receiver certificate distinct. It is valid from
            // five minutes ago so small clock differences do not reject it.
            using var issued = request.Create(root, DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(1), RandomNumberGenerator.GetBytes(16));
            // Exporting to PFX and loading it back gives Kestrel a certificate with a usable
            // stored private key rather than the ephemeral pairing CopyWithPrivateKey returns.
            var certificate = X509CertificateLoader.LoadPkcs12(issued.CopyWithPrivateKey(key).Export(X509ContentType.Pfx), null);

            Port = TestEnvironment.FreePort();
            var builder = WebApplication.CreateSlimBuilder();
            // Listens only on loopback with https, on a port picked before the app is built.
            builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, Port, o => o.UseHttps(certificate)));
            _app = builder.Build();
            _app.MapGet("/spec", () => Spec("hook"));
            _app.MapGet("/spec-fail", () => Spec("hook-fail"));
            _app.MapPost("/hook", async (HttpRequest r) =>
            {
                var body = await new StreamReader(r.Body).ReadToEndAsync();
                // Records the body, the HMAC header and the forwarded Authorization, so the test
                // can check each one after delivery.
                Received.Add((body, r.Headers["X-Webhook-Signature"].ToString(), r.Headers.Authorization.ToString()));
                // Echoes the jobId from the body, which is the echoField the spec tells the bridge
                // to expect.
                return Results.Json(new { jobId = JsonDocument.Parse(body).RootElement.GetProperty("jobId").GetString() });
            });
            _app.MapPost("/hook-fail", () => Results.StatusCode(500));
            // Started synchronously in the constructor, so the receiver is listening before any
            // test uses Origin.
            _app.StartAsync().GetAwaiter().GetResult();
        }

        public int Port { get; }

        public string Origin => $"https://localhost:{Port}";

        public List<(string Body, string Signature, string Authorization)> Received { get; } = [];

        /// <summary>
        /// Two attempts with zero backoff let a failing hook end after exactly two tries at once.
        /// tokenSource forwarded sends the sign request's bearer token on to the hook.
        /// </summary>
        private object Spec(string hook) => new
        {
            version = "1",
            webhookUrl = $"{Origin}/{hook}",
            auth = new { type = "bearer", tokenSource = "forwarded", headerName = "Authorization", staticTokenKey = "" },
            payload = new { schema = "zalvirel.signed.v1", extraFields = new[] { "signedAt" } },
            expectedResponse = new { successStatus = new[] { 200 }, echoField = "jobId" },
            retry = new { maxAttempts = 2, backoffSeconds = new[] { 0 } },
            signing = new { hmacSecret = HmacSecret, headerName = "X-Webhook-Signature" },
        };

        /// <summary>
        /// Disposing stops the app and frees the port.
        /// </summary>
        public ValueTask DisposeAsync() => _app.DisposeAsync();
    }

    [Fact]
    public Task Webhook_delivery_posts_the_signed_content_with_hmac_retries_fails_and_survives_a_restart() => DesktopSession.RunAsync(async () =>
    {
        await using var receiver = new WebhookReceiver();
        var queue = new WebhookQueue();
        var failures = new List<WebhookJob>();
        // The dispatcher reports each finally failed job to failures.Add, and successes are
        // ignored. The running loop is not awaited here; it is disposed in finally.
        var dispatcher = new BridgeWebhookDispatcher(queue, new BridgeWebhookService(), null, _ => { }, failures.Add);
        _ = dispatcher.RunAsync(CancellationToken.None);
        // The receiver's origin must be allowed, because the sign requests below carry it as
        // Origin.
        var (host, http) = await StartBridgeAsync(new BridgeOptions { AllowedOrigins = [receiver.Origin] }, queue);
        try
        {
            async Task<string> EnqueueAsync(string spec)
            {
                var request = FromOrigin(HttpMethod.Post, $"/api/sign?delivery=webhook&discovery={receiver.Origin}/{spec}", receiver.Origin,
                    new { contentBase64 = Convert.ToBase64String("webhook"u8), format = "cades" });
                // This bearer token is what the receiver must get back in Authorization, since the
                // spec forwards it.
                request.Headers.Authorization = new("Bearer", "portal-session");
                // Webhook delivery answers 202 with a jobId once the dialog is approved; the
                // signed content goes to the hook instead of the response.
                var accepted = await JsonAsync(await AnswerInDialogAsync(http.SendAsync(request)), HttpStatusCode.Accepted);
                return accepted.GetProperty("jobId").GetString()!;
            }

            // Polls the job every 100 ms until it reaches the wanted status, and fails with the
            // last job JSON after 30 seconds.
            async Task<JsonElement> StatusAsync(string jobId, string status)
            {
                var deadline = DateTime.UtcNow.AddSeconds(30);
                while (true)
                {
                    var job = await JsonAsync(await http.GetAsync("/api/sign/status?jobId=" + jobId));
                    if (job.GetProperty("status").GetString() == status) return job;
                    Assert.True(DateTime.UtcNow < deadline, job.ToString());
                    await Task.Delay(100);
                }
            }

            var delivered = await EnqueueAsync("spec");
            await StatusAsync(delivered, "delivered");
            var (body, signature, authorization) = Assert.Single(receiver.Received);
            Assert.True(new CadesVerifier().Verify(Convert.FromBase64String(JsonDocument.Parse(body).RootElement.GetProperty("signedContentBase64").GetString()!)).IsValid);
            // The expected header is the lowercase hex HMAC-SHA256 of the exact body bytes, keyed
            // with the receiver's secret.
            Assert.Equal(Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(WebhookReceiver.HmacSecret), Encoding.UTF8.GetBytes(body))), signature);
            Assert.Equal("Bearer portal-session", authorization);

            // A spec whose HMAC section lacks its secret fails its attempts like a failing receiver; delivery goes on.
            var spec = queue.Load(delivered)!.Spec with { Signing = new WebhookSigning(null!, "X-Webhook-Signature") };
            // The job is queued directly on the queue, bypassing the bridge. Its failure is the
            // first one the callback sees.
            queue.Enqueue(new WebhookJob { JobId = "no-secret", Spec = spec, WebhookUrl = spec.WebhookUrl });
            await DesktopSession.UntilAsync(() => failures.Count == 1);

            var failing = await EnqueueAsync("spec-fail");
            var failed = await StatusAsync(failing, "failed");
            // With maxAttempts 2 and /hook-fail always answering 500, the job stops at 2 attempts
            // with status 500.
            Assert.Equal((2, 500), (failed.GetProperty("attempts").GetInt32(), failed.GetProperty("lastResponseStatus").GetInt32()));
            await DesktopSession.UntilAsync(() => failures.Count == 2);
            Assert.Equal(failing, failures[1].JobId);
            // A retry puts the failed job back as queued. It fails against the same hook again,
            // which raises the failure count to 3.
            Assert.Equal("queued", (await JsonAsync(await http.PostAsync("/api/sign/retry?jobId=" + failing, null))).GetProperty("status").GetString());
            await DesktopSession.UntilAsync(() => failures.Count == 3);

            var restarted = new WebhookQueue();
            // A fresh queue reads the jobs back from disk. It returns 0 here even though both
            // finished jobs load with their final statuses.
            Assert.Equal(0, restarted.RestoreFromDisk());
            Assert.Equal((WebhookJobStatus.Delivered, WebhookJobStatus.Failed), (restarted.Load(delivered)!.Status, restarted.Load(failing)!.Status));
        }
        finally
        {
            // The host is disposed first, so no new jobs arrive while the dispatcher shuts down.
            await host.DisposeAsync();
            await dispatcher.DisposeAsync();
        }
    });

    [Fact]
    public Task Webhook_discovery_refuses_http_and_unknown_specs_and_the_job_routes_answer_404_and_409() => DesktopSession.RunAsync(async () =>
    {
        await using var receiver = new WebhookReceiver();
        var queue = new WebhookQueue();
        var (host, http) = await StartBridgeAsync(new BridgeOptions { AllowedOrigins = [receiver.Origin] }, queue);
        await using var _ = host;

        async Task<string?> ErrorAsync(string discovery, HttpStatusCode expected) =>
            (await JsonAsync(await http.PostAsJsonAsync("/api/sign?delivery=webhook&discovery=" + discovery,
                new { contentBase64 = Convert.ToBase64String("webhook"u8), format = "cades" }), expected)).GetProperty("error").GetString();

        // Discovery over plain http is refused with 403 before anything is fetched.
        Assert.Equal("discovery_blocked", await ErrorAsync($"http://localhost:{receiver.Port}/spec", HttpStatusCode.Forbidden));
        // An https origin whose path serves no spec gives 502 discovery_failed.
        Assert.Equal("discovery_failed", await ErrorAsync($"{receiver.Origin}/no-spec", HttpStatusCode.BadGateway));

        // A job already delivered is placed in the queue directly to test the retry conflict.
        queue.Enqueue(new WebhookJob { JobId = "delivered-job", Status = WebhookJobStatus.Delivered });
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("/api/sign/status?jobId=unknown")).StatusCode);
        // Retrying a delivered job answers 409 and reports its current status.
        Assert.Equal("delivered", (await JsonAsync(await http.PostAsync("/api/sign/retry?jobId=delivered-job", null), HttpStatusCode.Conflict)).GetProperty("status").GetString());
    });

    [Fact]
    public Task Bridge_grants_cors_only_to_allowed_origins_read_live_and_answers_429_past_the_limits() => DesktopSession.RunAsync(async () =>
    {
        // One budget allows four requests a minute, and the hash route's separate budget allows
        // one.
        var options = new BridgeOptions { RateLimitPerMinute = 4, HashRateLimitPerMinute = 1 };
        var (host, http) = await StartBridgeAsync(options);
        await using var _ = host;

        var preflight = FromOrigin(HttpMethod.Options, "/api/sign", Portal);
        preflight.Headers.Add("Access-Control-Request-Method", "POST");
        var granted = await http.SendAsync(preflight);
        // An allowed origin's preflight gets 204 with its own origin echoed, not a wildcard.
        Assert.Equal((HttpStatusCode.NoContent, Portal), (granted.StatusCode, granted.Headers.GetValues("Access-Control-Allow-Origin").Single()));
        var other = await http.SendAsync(FromOrigin(HttpMethod.Get, "/api/status", "https://other.example"));
        Assert.False(other.Headers.Contains("Access-Control-Allow-Origin"));
        // An origin added in Settings applies without a restart.
        options.AllowedOrigins.Add("https://other.example");
        Assert.True((await http.SendAsync(FromOrigin(HttpMethod.Get, "/api/status", "https://other.example"))).Headers.Contains("Access-Control-Allow-Origin"));

        // Preflights are answered before the limit; four requests pass, the fifth is refused.
        for (var i = 0; i < 4; i++)
            Assert.Equal(HttpStatusCode.OK, (await http.SendAsync(FromOrigin(HttpMethod.Get, "/api/status", Portal))).StatusCode);
        var limited = await http.SendAsync(FromOrigin(HttpMethod.Get, "/api/status", Portal));
        Assert.Equal(HttpStatusCode.TooManyRequests, limited.StatusCode);
        // A 429 carries a positive Retry-After, telling the client when its budget frees up.
        Assert.True(limited.Headers.RetryAfter!.Delta > TimeSpan.Zero);

        // The hash route has its own, smaller budget.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.SendAsync(FromOrigin(HttpMethod.Post, "/v1/tokens/sign-hash", "https://hash.example", new { }))).StatusCode);
        Assert.Equal(HttpStatusCode.TooManyRequests, (await http.SendAsync(FromOrigin(HttpMethod.Post, "/v1/tokens/sign-hash", "https://hash.example", new { }))).StatusCode);
    });

    [Fact]
    public Task Developer_page_is_served_only_in_developer_mode_outside_the_limit_and_v1_verify_checks_a_pades_pdf() => DesktopSession.RunAsync(async () =>
    {
        // With a limit of one request, three fetches of the developer page can pass only if the
        // page is not counted against it.
        var (host, http) = await StartBridgeAsync(new BridgeOptions { RateLimitPerMinute = 1 });
        await using var _ = host;
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("/dev/playground")).StatusCode);
        ProgramSettings.DeveloperMode = true;
        // The settings change reaches App.DeveloperMode asynchronously, so the test waits for it
        // before requesting the page.
        await DesktopSession.UntilAsync(() => App.DeveloperMode);
        for (var i = 0; i < 2; i++)
            Assert.Contains("/v1/verify", await (await http.GetAsync("/dev/playground")).Content.ReadAsStringAsync());
        // Turned off again, because the desktop session and its settings are shared with later
        // tests.
        ProgramSettings.DeveloperMode = false;
        await DesktopSession.UntilAsync(() => !App.DeveloperMode);

        var pdf = PdfComposer.ComposeFromText("Rapor", "Bridge");
        using var input = new MemoryStream(pdf);
        using var output = new MemoryStream();
        // This certificate comes from TrustServicesStandIn's PKI, whose root the machine trusts,
        // so the verdict can be valid.
        new PadesSigner(new PadesSignerOptions()).Sign(input, output, new X509CertificateSigner(TrustServicesStandIn.Pki.Signer));
        var verdict = await JsonAsync(await http.PostAsJsonAsync("/v1/verify", new { content = Convert.ToBase64String(output.ToArray()) }));
        Assert.Equal((true, "PAdES"), (verdict.GetProperty("isValid").GetBoolean(), verdict.GetProperty("format").GetString()));
    });

    [Fact]
    public Task Bridge_stops_and_starts_again_on_its_port_and_the_settings_activity_list_shows_its_requests() => DesktopSession.RunAsync(async () =>
    {
        // Cleared so the only entry below comes from this test's whoami. The TCP probes send no
        // HTTP and add no entries.
        App.BridgeAudit.Clear();
        var settings = ProgramSettings;
        // This is the program's own bridge on the first port of its settings range, not a host
        // started by the test.
        var port = DesktopSession.Program.Settings.Current.Bridge.PortRange[0];
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
        // A connect attempt on the port, used to tell whether the bridge is listening.
        bool Listening()
        {
            using var probe = new TcpClient();
            try { probe.Connect(IPAddress.Loopback, port); return true; }
            catch (SocketException) { return false; }
        }

        await DesktopSession.UntilAsync(Listening);
        // Turning the setting off must stop the listener, and turning it on must bind the same
        // port again.
        settings.BridgeEnabled = false;
        await DesktopSession.UntilAsync(() => !Listening());
        settings.BridgeEnabled = true;
        await DesktopSession.UntilAsync(Listening);
        await JsonAsync(await http.SendAsync(FromOrigin(HttpMethod.Get, "/api/whoami", Portal)));

        await DesktopSession.UntilAsync(() => settings.BridgeAuditEntries.Count > 0);
        // The display line shows method, path and status, and ends with the request's Origin.
        Assert.Contains("GET  /api/whoami  →  200", settings.BridgeAuditEntries[0].DisplayLine);
        Assert.EndsWith("← " + Portal, settings.BridgeAuditEntries[0].DisplayLine);
    });
}
