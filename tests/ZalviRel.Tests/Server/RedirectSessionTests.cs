/*
 * Drives a redirect signing session end to end against an in-memory SignServerFactory host
 * configured with one integrator, shop. The integrator client carries the API key and creates
 * sessions, reads their status and results, and cancels them. The desktop client has no key: it
 * opens the session page, posts prepare with its certificate, and completes with a raw RSA
 * signature made outside the server. A local HttpListener records the callback the server posts,
 * so its body and HMAC header can be checked. xUnit builds a new instance for each test, so every
 * test gets its own host and receiver, released in Dispose.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using ZalviRel.Cades;

namespace ZalviRel.Tests.Server;

public sealed class RedirectSessionTests : IDisposable
{
    /// <summary>
    /// Both values are configured for shop below; the callback test recomputes the HMAC from this
    /// same secret.
    /// </summary>
    private const string ApiKey = "shop-key";
    private const string HmacSecret = "shop-hmac-secret-0123456789abcdefghij";
    private static readonly byte[] Document = Encoding.UTF8.GetBytes("ZalviRel redirect document");

    private readonly CallbackReceiver _receiver = new();
    private readonly SignServerFactory _host = new(
        ("SESSION_BASE_URL", "http://127.0.0.1"),
        ("INTEGRATORS:shop:API_KEY", ApiKey),
        ("INTEGRATORS:shop:HMAC_SECRET", HmacSecret),
        ("INTEGRATORS:shop:CALLBACK_DOMAINS", "127.0.0.1"),
        ("INTEGRATORS:shop:REDIRECT_DOMAINS", "shop.example"));
    private readonly HttpClient _integrator;
    private readonly HttpClient _desktop;

    public RedirectSessionTests()
    {
        _integrator = _host.CreateClient();
        // Only the integrator sends the key; the desktop client reaches the /session routes
        // without one.
        _integrator.DefaultRequestHeaders.Add("X-ZalviRel-Api-Key", ApiKey);
        _desktop = _host.CreateClient();
    }

    public void Dispose()
    {
        _host.Dispose();
        _receiver.Dispose();
    }

    [Fact]
    public async Task Create_gives_a_pending_session_and_its_sign_url()
    {
        var created = await Create(_receiver.Url);

        var id = created.GetProperty("sessionId").GetString()!;
        // A session id is 16 to 128 letters, digits or hyphens. The sign URL is SESSION_BASE_URL
        // followed by /session/ and the id.
        Assert.Matches("^[A-Za-z0-9-]{16,128}$", id);
        Assert.Equal("http://127.0.0.1/session/" + id, created.GetProperty("redirectUrl").GetString());
        var status = await _integrator.GetFromJsonAsync<JsonElement>("/api/v1/sessions/" + id);
        Assert.Equal("Pending", status.GetProperty("status").GetString());
    }

    [Fact]
    public async Task Desktop_prepares_signs_outside_and_completes_the_session()
    {
        var id = (await Create(_receiver.Url)).GetProperty("sessionId").GetString()!;
        var info = await _desktop.GetFromJsonAsync<JsonElement>("/session/" + id);
        // origin tells the desktop the integrator's redirect host.
        Assert.Equal(("Pending", "shop.example"), (info.GetProperty("status").GetString(), info.GetProperty("origin").GetString()));

        var completed = await SignOnDesktop(id);

        Assert.Equal("Completed", completed.GetProperty("status").GetString());
        Assert.Equal("https://shop.example/done", completed.GetProperty("successRedirectUrl").GetString());
    }

    [Fact]
    public async Task Integrator_gets_the_signed_result_and_a_callback_signed_with_its_secret()
    {
        var id = (await Create(_receiver.Url)).GetProperty("sessionId").GetString()!;
        await SignOnDesktop(id);

        // result carries the CMS; result/full also carries the signer certificate.
        var result = await _integrator.GetFromJsonAsync<JsonElement>($"/api/v1/sessions/{id}/result");
        var full = await _integrator.GetFromJsonAsync<JsonElement>($"/api/v1/sessions/{id}/result/full");

        var cms = Convert.FromBase64String(result.GetProperty("signedContentBase64").GetString()!);
        Assert.True(new CadesVerifier().Verify(cms).IsValid);
        Assert.Equal(Convert.ToBase64String(TestCertificates.Signer.RawData), full.GetProperty("signerCertificateBase64").GetString());
        // Exactly one callback reached the receiver for this session.
        var (body, signature) = Assert.Single(_receiver.Received);
        // The expected header is the lowercase hex of HMAC-SHA256, keyed with the UTF-8 secret and
        // computed over the exact UTF-8 body text as received.
        Assert.Equal(Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(HmacSecret), Encoding.UTF8.GetBytes(body))), signature);
        var callback = JsonDocument.Parse(body).RootElement;
        // nonce echoes the value sent at creation in CreateBody.
        Assert.Equal(("Completed", "n-1"), (callback.GetProperty("status").GetString(), callback.GetProperty("nonce").GetString()));
    }

    [Fact]
    public async Task Empty_signature_cancel_wrong_key_unknown_id_and_a_foreign_callback_are_answered_as_errors()
    {
        var id = (await Create(_receiver.Url)).GetProperty("sessionId").GetString()!;
        // Prepare runs first, so the session is at the completion step when the empty rawSignature
        // is posted and refused with 400.
        await _desktop.PostAsJsonAsync($"/session/{id}/prepare", new { signerCertificate = Convert.ToBase64String(TestCertificates.Signer.RawData) });
        var empty = await _desktop.PostAsJsonAsync($"/session/{id}/complete", new { rawSignature = "" });
        Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);

        // The cancellation is seen both by the integrator and on the desktop's session page.
        var cancelled = await _integrator.PostAsync($"/api/v1/sessions/{id}/cancel", null);
        Assert.Equal("Cancelled", (await cancelled.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("status").GetString());
        Assert.Equal("Cancelled", (await _desktop.GetFromJsonAsync<JsonElement>("/session/" + id)).GetProperty("status").GetString());

        var stranger = _host.CreateClient();
        stranger.DefaultRequestHeaders.Add("X-ZalviRel-Api-Key", "wrong-key");
        Assert.Equal(HttpStatusCode.Unauthorized, (await stranger.GetAsync("/api/v1/sessions/" + id)).StatusCode);

        // This id fits the id pattern, so the lookup itself fails, with 404 and the
        // SESSION_NOT_FOUND code.
        var unknown = await _desktop.GetAsync("/session/0123456789ABCDEF0123");
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
        Assert.Equal("SESSION_NOT_FOUND", (await unknown.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());

        var foreign = await _integrator.PostAsJsonAsync("/api/v1/sessions", CreateBody("https://elsewhere.example/cb"));
        Assert.Equal(HttpStatusCode.BadRequest, foreign.StatusCode);
    }

    /// <summary>
    /// Fails the test with the response text when creation does not succeed; otherwise returns the
    /// parsed JSON holding sessionId and redirectUrl.
    /// </summary>
    private async Task<JsonElement> Create(string callbackUrl)
    {
        var response = await _integrator.PostAsJsonAsync("/api/v1/sessions", CreateBody(callbackUrl));
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// The property names go into the JSON as written. callbackUrl is the only parameter, so a test
    /// can point it at a host that is not allowed.
    /// </summary>
    private static object CreateBody(string callbackUrl) => new
    {
        documentBase64 = Convert.ToBase64String(Document),
        successRedirectUrl = "https://shop.example/done",
        nonce = "n-1",
        callbackUrl,
        documentName = "contract.txt",
        signatureProfile = "CAdES-BES",
    };

    /// <summary>What the desktop program does: prepare with its certificate, sign on its own key, complete.</summary>
    private async Task<JsonElement> SignOnDesktop(string id)
    {
        // prepare answers with the bytes to sign, in base64, for the certificate sent here.
        var prepare = await _desktop.PostAsJsonAsync($"/session/{id}/prepare",
            new { signerCertificate = Convert.ToBase64String(TestCertificates.Signer.RawData) });
        var data = await prepare.Content.ReadFromJsonAsync<JsonElement>();
        // The private key stays in the test. It signs dataToSign with SHA-256 and PKCS#1 v1.5
        // padding, and only the raw signature goes back to the server.
        using var key = TestCertificates.Signer.GetRSAPrivateKey()!;
        var raw = key.SignData(Convert.FromBase64String(data.GetProperty("dataToSign").GetString()!),
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

        var complete = await _desktop.PostAsJsonAsync($"/session/{id}/complete", new { rawSignature = Convert.ToBase64String(raw) });
        // A failed completion fails the test with the server's response text.
        Assert.True(complete.IsSuccessStatusCode, await complete.Content.ReadAsStringAsync());
        return await complete.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>A callback receiver on 127.0.0.1 and a free port, keeping each body and its signature header.</summary>
    private sealed class CallbackReceiver : IDisposable
    {
        private readonly HttpListener _listener = new();

        public CallbackReceiver()
        {
            // HttpListener prefixes must end with a slash; the port comes from
            // TestEnvironment.FreePort.
            Url = $"http://127.0.0.1:{TestEnvironment.FreePort()}/callback/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // A background task serves one request at a time while the listener runs. It stores
            // each body with its X-ZalviRel-Signature header, then closes the response with the
            // default status.
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    using var reader = new StreamReader(context.Request.InputStream);
                    Received.Add((await reader.ReadToEndAsync(), context.Request.Headers["X-ZalviRel-Signature"]!));
                    context.Response.Close();
                }
            });
        }

        public string Url { get; }

        public List<(string Body, string Signature)> Received { get; } = [];

        /// <summary>
        /// Closing the listener ends IsListening, so the background loop takes no further request.
        /// </summary>
        public void Dispose() => _listener.Close();
    }
}
