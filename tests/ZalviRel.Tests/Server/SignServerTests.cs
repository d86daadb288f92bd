/*
 * Checks the sign server's HTTP API in process, with each test building its own SignServerFactory
 * from key-value settings. Requests go through PostOk, which fails the test with the response text
 * on any non-success status and otherwise returns the JSON body. Base64 fields are decoded with
 * Bytes and passed to the local CadesVerifier or XadesVerifier, so every server output is checked
 * by the library. WithStandIn points the host at TrustServicesStandIn's certificate folder and
 * TSA, which the timestamp-bearing profiles need.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using ZalviRel.Cades;
using ZalviRel.Pades;
using ZalviRel.Stubs.TrustServices;
using ZalviRel.Tests.Timestamping;
using ZalviRel.Xades;

namespace ZalviRel.Tests.Server;

public class SignServerTests
{
    private static readonly byte[] Content = Encoding.UTF8.GetBytes("ZalviRel server test content");
    private static readonly byte[] Xml = Encoding.UTF8.GetBytes("<invoice id=\"7\"><total>12.50</total></invoice>");

    [Fact]
    public async Task Cades_bes_with_the_server_certificate_verifies_and_a_wrong_api_key_is_refused()
    {
        // With no CERTS_PATH the host signs with TestCertificates.Signer, as the thumbprint check
        // below requires.
        using var host = new SignServerFactory(("API_KEY", "test-key"));
        var client = host.CreateClient();
        client.DefaultRequestHeaders.Add("X-ZalviRel-Api-Key", "test-key");

        // Profile BES gives a plain CAdES-BES, which comes back in base64 in signedContent.
        var signed = await PostOk(client, "/v1/sign/cades", new { content = Convert.ToBase64String(Content), profile = "BES" });

        var result = new CadesVerifier().Verify(Bytes(signed, "signedContent"));
        Assert.True(result.IsValid, result.ErrorMessage);
        Assert.Equal(TestCertificates.Signer.Thumbprint, signed.GetProperty("certificateThumbprint").GetString());
        var stranger = host.CreateClient();
        stranger.DefaultRequestHeaders.Add("X-ZalviRel-Api-Key", "wrong-key");
        // The same request with a wrong key is refused with 401.
        var refused = await stranger.PostAsJsonAsync("/v1/sign/cades", new { content = Convert.ToBase64String(Content) });
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
    }

    [Fact]
    public async Task Cades_t_and_esxlong_carry_the_stand_in_tsa_timestamp()
    {
        using var host = WithStandIn();
        var client = host.CreateClient();

        // T and ESXLong both carry a TSA timestamp; only ESXLong adds long-term data, which the
        // last assertion checks.
        foreach (var profile in new[] { "T", "ESXLong" })
        {
            var signed = await PostOk(client, "/v1/sign/cades", new { content = Convert.ToBase64String(Content), profile });

            var result = new CadesVerifier().Verify(Bytes(signed, "signedContent"));
            Assert.True(result.IsValid, result.ErrorMessage);
            var signer = Assert.Single(result.Signers);
            Assert.Equal(Pki.Tsa.Thumbprint, signer.Timestamp?.TsaCertificate?.Thumbprint);
            Assert.Equal(profile == "ESXLong", signer.LongTermData is not null);
        }
    }

    [Fact]
    public async Task Demo_alias_signs_anonymously_until_its_hourly_quota()
    {
        // CERTS_PATH points nowhere, so no certificate loads from disk. The demo certificate and
        // anonymous demo signing are on, with a quota of one signature per hour for each client
        // IP.
        using var host = new SignServerFactory(("CERTS_PATH", "/nonexistent"), ("API_KEY", "test-key"),
            ("ENABLE_DEMO_CERT", "true"), ("ENABLE_DEMO_PUBLIC_SIGN", "true"), ("DEMO_SIGNS_PER_HOUR_PER_IP", "1"));
        var client = host.CreateClient();
        // There is no API key header and the alias is demo, so this request counts against the
        // quota.
        var request = new { content = Convert.ToBase64String(Content), certificateAlias = "demo" };

        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/v1/sign/cades", request)).StatusCode);
        var limited = await client.PostAsJsonAsync("/v1/sign/cades", request);

        // The second request exceeds the quota of one and gets 429 with a Retry-After header.
        Assert.Equal(HttpStatusCode.TooManyRequests, limited.StatusCode);
        Assert.True(limited.Headers.Contains("Retry-After"));
    }

    [Fact]
    public async Task Xades_signs_in_each_variant_and_detached_needs_a_document_uri()
    {
        using var host = WithStandIn();
        var client = host.CreateClient();

        foreach (var variant in new[] { "Enveloped", "Enveloping", "Detached" })
        {
            // documentUri is sent for every variant, though only Detached needs it.
            var signed = await PostOk(client, "/v1/sign/xades",
                new { content = Convert.ToBase64String(Xml), variant, documentUri = "invoice.xml" });
            Assert.Equal(variant, signed.GetProperty("variant").GetString());
            // The verifier cannot fetch a detached signature's document, so only the other two verify here.
            if (variant != "Detached")
            {
                var result = new XadesVerifier().Verify(Bytes(signed, "signedContent"));
                Assert.True(result.IsValid, result.ErrorMessage);
                Assert.Equal(Pki.Signer.Thumbprint, Assert.Single(result.Signers).SignerCertificate.Thumbprint);
            }
        }

        // Without documentUri the Detached variant is a bad request.
        var noUri = await client.PostAsJsonAsync("/v1/sign/xades", new { content = Convert.ToBase64String(Xml), variant = "Detached" });
        Assert.Equal(HttpStatusCode.BadRequest, noUri.StatusCode);
    }

    [Fact]
    public async Task Timestamp_turns_a_cades_bes_into_cades_t_and_an_api_key_caller_is_not_held_to_the_demo_quota()
    {
        // The anonymous quota is one, yet both calls below must succeed because this client sends
        // the API key.
        using var host = WithStandIn(("API_KEY", "test-key"), ("ENABLE_DEMO_PUBLIC_SIGN", "true"), ("DEMO_SIGNS_PER_HOUR_PER_IP", "1"));
        var client = host.CreateClient();
        client.DefaultRequestHeaders.Add("X-ZalviRel-Api-Key", "test-key");
        // The CAdES-BES is made locally; the server only adds the signature timestamp.
        var bes = new CadesSigner().Sign(Content, Pki.Signer);

        // This first call would already use up an anonymous quota of one.
        await PostOk(client, "/v1/sign/timestamp", new { cadesBes = Convert.ToBase64String(bes) });
        var stamped = await PostOk(client, "/v1/sign/timestamp", new { cadesBes = Convert.ToBase64String(bes) });

        // The second response must still succeed, and it holds the CAdES-T in cadesT.
        Assert.Equal("CAdES-T", stamped.GetProperty("profile").GetString());
        var result = new CadesVerifier().Verify(Bytes(stamped, "cadesT"));
        Assert.True(result.IsValid, result.ErrorMessage);
        Assert.True(Assert.Single(result.Signers).Timestamp?.MessageImprintValid);
    }

    [Fact]
    public async Task Verify_json_and_upload_give_the_verdicts_and_empty_content_is_a_bad_request()
    {
        using var host = new SignServerFactory();
        var client = host.CreateClient();
        // Each format is signed locally, so the server's verifier is checked against input of
        // every kind.
        var cms = new CadesSigner().Sign(Content, TestCertificates.Signer);
        var xades = new XadesSigner().Sign(Xml, new Abstractions.X509CertificateSigner(TestCertificates.Signer));

        using var pdf = new MemoryStream();
        new PadesSigner(new PadesSignerOptions()).Sign(new MemoryStream(PdfComposer.ComposeFromText("Test", "İmza")), pdf,
            new Abstractions.X509CertificateSigner(TestCertificates.Signer));

        // CAdES and PAdES are sent as base64 JSON, and the server names the format it detected.
        foreach (var (signed, format) in new[] { (cms, "CAdES"), (pdf.ToArray(), "PAdES") })
        {
            var json = await PostOk(client, "/v1/verify", new { content = Convert.ToBase64String(signed) });
            Assert.True(json.GetProperty("isValid").GetBoolean(), json.ToString());
            Assert.Equal(format, json.GetProperty("format").GetString());
        }

        // XAdES goes as a multipart file upload, with expectedFormat as a form field.
        using var form = new MultipartFormDataContent
        {
            { new ByteArrayContent(xades), "file", "invoice.xml" },
            { new StringContent("xades"), "expectedFormat" },
        };
        var upload = await client.PostAsync("/v1/verify/upload", form);
        var verdict = await upload.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("XAdES", verdict.GetProperty("format").GetString());
        Assert.Equal(TestCertificates.Signer.Thumbprint, verdict.GetProperty("signers")[0].GetProperty("thumbprint").GetString());

        // An empty base64 string gives no bytes to verify and is refused with 400.
        var empty = await client.PostAsJsonAsync("/v1/verify", new { content = "" });
        Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
    }

    [Fact]
    public async Task Certs_list_names_the_loaded_certificates()
    {
        using var host = new SignServerFactory();

        // Without CERTS_PATH exactly one certificate is listed, under the alias signer and marked
        // as default.
        var list = await host.CreateClient().GetFromJsonAsync<JsonElement>("/v1/certs/list");

        var cert = Assert.Single(list.EnumerateArray());
        Assert.Equal("signer", cert.GetProperty("alias").GetString());
        Assert.Equal(TestCertificates.Signer.Thumbprint, cert.GetProperty("thumbprint").GetString());
        Assert.True(cert.GetProperty("isDefault").GetBoolean());
    }

    [Fact]
    public async Task Hash_only_prepare_sign_outside_complete_gives_a_valid_cms_and_an_unknown_session_or_a_missing_key_is_refused()
    {
        using var host = WithStandIn(("API_KEY", "test-key"));
        var client = host.CreateClient();
        client.DefaultRequestHeaders.Add("X-ZalviRel-Api-Key", "test-key");
        // The private key never goes to the server; only dataToSign is signed here.
        using var key = Pki.Signer.GetRSAPrivateKey()!;

        // CAdES-T must come back with a signature timestamp and CAdES-BES without one, as the
        // assertion on Timestamp checks.
        foreach (var algorithm in new[] { "CAdES-BES", "CAdES-T" })
        {
            var prepared = await PostOk(client, "/v1/sign/hash/prepare", new
            {
                algorithm,
                content = Convert.ToBase64String(Content),
                signerCertificate = Convert.ToBase64String(Pki.Signer.RawData),
            });
            // dataToSign is signed with SHA-256 and PKCS#1 v1.5 padding under the RSA key of
            // Pki.Signer.
            var raw = key.SignData(Bytes(prepared, "dataToSign"), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var sessionId = prepared.GetProperty("sessionId").GetString();
            var completed = await PostOk(client, "/v1/sign/hash/complete", new { sessionId, rawSignature = Convert.ToBase64String(raw) });

            var result = new CadesVerifier().Verify(Bytes(completed, "signedCms"));
            Assert.True(result.IsValid, result.ErrorMessage);
            Assert.Equal(algorithm == "CAdES-T", Assert.Single(result.Signers).Timestamp is not null);
            Assert.Equal(Convert.ToBase64String(Pki.Signer.RawData), completed.GetProperty("signerCertificate").GetString());
            // A second complete with an id that has already been used must be refused with 400 and
            // SESSION_NOT_FOUND.
            var again = await client.PostAsJsonAsync("/v1/sign/hash/complete", new { sessionId, rawSignature = Convert.ToBase64String(raw) });
            Assert.Equal(HttpStatusCode.BadRequest, again.StatusCode);
            Assert.Equal("SESSION_NOT_FOUND", (await again.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
        }

        // Because API_KEY is set, a client without the key header is refused with 401 before any
        // prepare.
        var anonymous = await host.CreateClient().PostAsJsonAsync("/v1/sign/hash/prepare",
            new { algorithm = "CAdES-T", content = Convert.ToBase64String(Content), signerCertificate = Convert.ToBase64String(Pki.Signer.RawData) });
        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
    }

    [Fact]
    public async Task Hash_only_cades_t_takes_the_kamu_sm_client_under_the_tubitak_scheme_alias()
    {
        // Replaces the TSA with the other URL of TrustServicesStandIn.Server and sets the
        // TSA_AUTH_SCHEME alias with a username and password. The test passes only if a timestamp
        // is obtained under these settings.
        using var host = WithStandIn(("TSA_URI", TrustServicesStandIn.Server.KamuSmTsaUrl.AbsoluteUri), ("TSA_AUTH_SCHEME", "Tubitak"),
            ("TSA_USERNAME", "100001"), ("TSA_PASSWORD", "kamusm-password"));
        var client = host.CreateClient();
        using var key = Pki.Signer.GetRSAPrivateKey()!;

        var prepared = await PostOk(client, "/v1/sign/hash/prepare", new
        {
            algorithm = "CAdES-T",
            content = Convert.ToBase64String(Content),
            signerCertificate = Convert.ToBase64String(Pki.Signer.RawData),
        });
        var raw = key.SignData(Bytes(prepared, "dataToSign"), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var completed = await PostOk(client, "/v1/sign/hash/complete",
            new { sessionId = prepared.GetProperty("sessionId").GetString(), rawSignature = Convert.ToBase64String(raw) });

        Assert.NotNull(Assert.Single(new CadesVerifier().Verify(Bytes(completed, "signedCms")).Signers).Timestamp);
    }

    private static TestPki Pki => TrustServicesStandIn.Pki;

    /// <summary>The host signing with the stand-in PKI's signer and timestamping at the stand-in TSA.</summary>
    private static SignServerFactory WithStandIn(params (string Key, string Value)[] settings) => new([
        ("CERTS_PATH", Pki.Folder), ("CERT_PASSWORD:SIGNER", TestPki.PfxPassword), ("DEFAULT_ALIAS", "signer"),
        ("TSA_URI", TrustServicesStandIn.Server.TsaUrl.AbsoluteUri), .. settings]);

    /// <summary>
    /// Passes the response text as the failure message, so a failing status shows the server's
    /// error.
    /// </summary>
    private static async Task<JsonElement> PostOk(HttpClient client, string path, object body)
    {
        var response = await client.PostAsJsonAsync(path, body);
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// Throws when the property is missing or is not a string, failing the test at that point.
    /// </summary>
    private static byte[] Bytes(JsonElement body, string property) => Convert.FromBase64String(body.GetProperty(property).GetString()!);
}
