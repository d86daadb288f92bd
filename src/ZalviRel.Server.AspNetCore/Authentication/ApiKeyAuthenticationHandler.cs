using System.Security.Claims;
using System.Text.Encodings.Web;

using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using ZalviRel.Server.AspNetCore.Extensions;

namespace ZalviRel.Server.AspNetCore.Authentication;

/// <summary>
/// Validates an API key supplied via the configured header
/// (default <c>X-ZalviRel-Api-Key</c>) against <see cref="ZalviRelServerOptions.ApiKey"/>.
/// When no API key is configured, the handler returns success as an anonymous principal
/// (useful for development). Production deployments must set
/// <see cref="ZalviRelServerOptions.ApiKey"/>.
/// </summary>
public sealed class ApiKeyAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
{
    public const string SchemeName = "ZalviRelApiKey";
    public const string HeaderName = "X-ZalviRel-Api-Key";

    private readonly ZalviRelServerOptions _serverOptions;

    public ApiKeyAuthenticationHandler(
        IOptionsMonitor<AuthenticationSchemeOptions> options,
        ILoggerFactory logger,
        UrlEncoder encoder,
        ZalviRelServerOptions serverOptions)
        : base(options, logger, encoder)
    {
        _serverOptions = serverOptions;
    }

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        // A null or empty ApiKey setting turns authentication off, so every request succeeds.
        if (string.IsNullOrEmpty(_serverOptions.ApiKey))
        {
            // Auth disabled in dev: create an anonymous principal so downstream [Authorize] passes.
            var anonClaims = new[] { new Claim(ClaimTypes.Name, "anonymous") };
            var anonPrincipal = new ClaimsPrincipal(new ClaimsIdentity(anonClaims, SchemeName));
            return Task.FromResult(AuthenticateResult.Success(
                new AuthenticationTicket(anonPrincipal, SchemeName)));
        }

        // Whitespace-only header values count as missing.
        if (!Request.Headers.TryGetValue(HeaderName, out var values)
            || string.IsNullOrWhiteSpace(values))
        {
            return Task.FromResult(AuthenticateResult.Fail(
                $"Missing '{HeaderName}' request header."));
        }

        // Several header values are joined with commas, which will not match a single configured
        // key.
        var provided = values.ToString();

        if (CryptographicEquals(_serverOptions.ApiKey, provided))
        {
            var claims = new[] { new Claim(ClaimTypes.Name, "api-key-client") };
            var principal = new ClaimsPrincipal(new ClaimsIdentity(claims, SchemeName));
            return Task.FromResult(AuthenticateResult.Success(
                new AuthenticationTicket(principal, SchemeName)));
        }

        return Task.FromResult(AuthenticateResult.Fail("Invalid API key."));
    }

    /// <summary>
    /// Adds a WWW-Authenticate header naming the expected header, so 401 responses tell the client
    /// how to authenticate.
    /// </summary>
    protected override Task HandleChallengeAsync(AuthenticationProperties properties)
    {
        Response.Headers["WWW-Authenticate"] =
            "ApiKey realm=\"ZalviRel\", header=\"" + HeaderName + "\"";
        return base.HandleChallengeAsync(properties);
    }

    /// <summary>
    /// Keeps comparison time independent of where the first mismatching character falls. Length
    /// still returns early, so key length is not hidden.
    /// </summary>
    private static bool CryptographicEquals(string a, string b)
    {
        // Constant-time comparison for the API key. Same length required (otherwise different key).
        if (a.Length != b.Length) return false;
        var diff = 0;
        for (var i = 0; i < a.Length; i++)
        {
            // XOR is zero only for equal chars; OR-accumulating keeps any mismatch without
            // branching.
            diff |= a[i] ^ b[i];
        }
        return diff == 0;
    }
}
