// Example host for the ZalviRel server library: the host's part (configuration, authentication,
// body limit, routing) and no more. Settings come from configuration; as environment variables
// they are ZALVIREL__<KEY>, e.g. ZALVIREL__TSA_URI or ZALVIREL__CERT_PASSWORD__<ALIAS>.
using Microsoft.AspNetCore.Authentication;
using ZalviRel.Server.AspNetCore.Authentication;
using ZalviRel.Server.AspNetCore.Extensions;
using ZalviRel.Server.AspNetCore.Pades;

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
builder.Services.AddZalviRelRedirectSession();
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
