// Example host for the ZalviRel server library: the host's part (configuration, authentication,
// body limit, routing) and no more. Settings come from configuration; as environment variables
// they are ZALVIREL__<KEY>, e.g. ZALVIREL__TSA_URI or ZALVIREL__CERT_PASSWORD__<ALIAS>.
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Authentication;
using ZalviRel.Server.AspNetCore.Authentication;
using ZalviRel.Server.AspNetCore.Extensions;
using ZalviRel.Server.AspNetCore.Integrators;
using ZalviRel.Server.AspNetCore.Pades;
using ZalviRel.Server.RedirectSession;

var builder = WebApplication.CreateBuilder(args);
var cfg = builder.Configuration.GetSection("ZALVIREL");

// The endpoints accept 50 MiB of decoded content, about 70 MB as Base64 JSON; Kestrel's default
// body limit is 30,000,000 bytes.
builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = 80L * 1024 * 1024);

builder.Services.AddControllers();
builder.Services.AddZalviRelServer(o =>
{
    o.TimestampAuthorityUri = Uri.TryCreate(cfg["TSA_URI"], UriKind.Absolute, out var tsa) ? tsa : null;
    o.TimestampUsername = cfg["TSA_USERNAME"];
    o.TimestampPassword = cfg["TSA_PASSWORD"];
    o.TimestampAuthScheme = cfg["TSA_AUTH_SCHEME"];
    o.TimestampPolicyOid = cfg["TSA_POLICY_OID"];
    o.TimestampHashAlgorithm = cfg["TSA_HASH_ALGORITHM"];
    o.ApiKey = cfg["API_KEY"];
}, c =>
{
    c.CertsPath = cfg["CERTS_PATH"] ?? c.CertsPath;
    foreach (var password in cfg.GetSection("CERT_PASSWORD").GetChildren())
    {
        c.Passwords[password.Key] = password.Value ?? "";
    }
    c.DefaultAlias = cfg["DEFAULT_ALIAS"];
    c.EnableDemoCert = cfg.GetValue("ENABLE_DEMO_CERT", false);
    c.EnableDemoPublicSign = cfg.GetValue("ENABLE_DEMO_PUBLIC_SIGN", false);
    c.DemoSignsPerHourPerIp = cfg.GetValue("DEMO_SIGNS_PER_HOUR_PER_IP", c.DemoSignsPerHourPerIp);
});
builder.Services.AddZalviRelRedirectSession(r =>
{
    r.SessionBaseUrl = cfg["SESSION_BASE_URL"] ?? r.SessionBaseUrl;
    r.SessionIdSecret = cfg["SESSION_ID_SECRET"] is { } idSecret ? Convert.FromBase64String(idSecret) : null;
    // One section per integrator: ZALVIREL__INTEGRATORS__<ID>__API_KEY, __HMAC_SECRET (at least 32
    // bytes of text), __CALLBACK_DOMAINS and __REDIRECT_DOMAINS (comma-separated), optional __NAME
    // and __TSA_URL (with __TSA_USERNAME, __TSA_PASSWORD, __TSA_POLICY_OID).
    foreach (var integrator in cfg.GetSection("INTEGRATORS").GetChildren())
    {
        r.Integrators.Add(new IntegratorRecord(
            integrator.Key,
            integrator["NAME"] ?? integrator.Key,
            integrator["API_KEY"] ?? "",
            Encoding.UTF8.GetBytes(integrator["HMAC_SECRET"] ?? ""),
            Domains(integrator["CALLBACK_DOMAINS"]),
            Domains(integrator["REDIRECT_DOMAINS"]),
            integrator["TSA_URL"] is { } tsaUrl
                ? new IntegratorTimestampConfig(tsaUrl, integrator["TSA_USERNAME"], integrator["TSA_PASSWORD"], integrator["TSA_POLICY_OID"], HashAlgorithmName.SHA256)
                : null));
    }
});
builder.Services.AddZalviRelPadesVerification();

// The controllers read User themselves, so the API-key scheme must be the default one.
builder.Services.AddAuthentication(ApiKeyAuthenticationHandler.SchemeName)
    .AddScheme<AuthenticationSchemeOptions, ApiKeyAuthenticationHandler>(ApiKeyAuthenticationHandler.SchemeName, null);
builder.Services.AddAuthorization();

var app = builder.Build();
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
app.Run();

static string[] Domains(string? list) => (list ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
