/*
 * Turns Base64 JSON bodies into CAdES or XAdES signatures made with a server-held certificate, or
 * adds an RFC 3161 timestamp to an existing single-signer CMS. The two signing actions check the
 * request in a fixed order: body present, Base64 decoding and the size cap, option parsing,
 * configuration or argument checks, access control through RequireAuthOrDemoQuota, and only then
 * certificate lookup. Access is open only for the demo alias while public demo signing is enabled,
 * metered per client IP by the injected rate limiter; any other alias needs an authenticated
 * caller. Timestamp clients come from BuildTsaClient, are built per request and are disposed when
 * they implement IDisposable.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using ZalviRel.Cades;
using ZalviRel.Server.AspNetCore.Certificates;
using ZalviRel.Server.AspNetCore.Extensions;
using ZalviRel.Server.AspNetCore.Models;
using ZalviRel.Xades;

namespace ZalviRel.Server.AspNetCore.Controllers;

/// <summary>
/// AllowAnonymous keeps the authorization middleware from rejecting requests up front, so each
/// action enforces access itself. Without it, anonymous demo calls could never reach the demo quota
/// path.
/// </summary>
[ApiController]
[AllowAnonymous]
[Route("v1/sign")]
public sealed class SignController : ControllerBase
{
    /// <summary>
    /// Compared case-insensitively, so "Demo" or "DEMO" also takes the public path when it is
    /// enabled.
    /// </summary>
    private const string DemoAlias = "demo";
    /// <summary>
    /// The cap applies to decoded bytes, not to the Base64 text. The text is about 4/3 of the
    /// decoded size, so a body near the cap carries a longer string.
    /// </summary>
    private const long MaxPayloadBytes = SignRequestLimits.MaxContentBytes;
    private readonly IServerCertificateRegistry _certs;
    private readonly ZalviRelServerOptions _serverOptions;
    private readonly ServerCertificateOptions _certOptions;
    /// <summary>
    /// Tracks demo signatures per client IP string. A slot is only spent in TryAcquire, after all
    /// request validation has passed.
    /// </summary>
    private readonly DemoSignRateLimiter _demoLimiter;

    public SignController(
        IServerCertificateRegistry registry,
        ZalviRelServerOptions serverOptions,
        ServerCertificateOptions certOptions,
        DemoSignRateLimiter demoLimiter)
    {
        _certs = registry;
        _serverOptions = serverOptions;
        _certOptions = certOptions;
        _demoLimiter = demoLimiter;
    }

    /// <summary>
    /// Returns null on success; otherwise an Unauthorized or TooManyRequests MVC
    /// result the action must propagate. Two paths:
    ///   - demo alias + EnableDemoPublicSign=true → public, IP-throttled.
    ///   - everything else → the caller must be authenticated; anonymous
    ///     callers get a 401 with an actionable message.
    /// </summary>
    private IActionResult? RequireAuthOrDemoQuota(string resolvedAlias)
    {
        // Both conditions must hold. If the demo alias is requested while public demo signing is
        // off, control falls through to the normal authentication check, so authenticated callers
        // can still use it.
        if (string.Equals(resolvedAlias, DemoAlias, StringComparison.OrdinalIgnoreCase) &&
            _certOptions.EnableDemoPublicSign)
        {
            // Key on the connection's remote address; when running behind a
            // reverse proxy, the forwarded-headers middleware resolves it to
            // the original client address from the proxy's headers.
            var ip = HttpContext.Connection.RemoteIpAddress?.ToString()
                ?? "0.0.0.0";

            // Example: if retryAfter is 150 s, the header is "150" and the message says ~2
            // minutes. If it is 30 s, (int) truncation gives 0 minutes and Math.Max raises that to
            // 1.
            if (!_demoLimiter.TryAcquire(ip, out var retryAfter))
            {
                // Retry-After carries whole seconds, truncated by the int cast.
                Response.Headers.Append("Retry-After", ((int)retryAfter.TotalSeconds).ToString());
                return StatusCode(StatusCodes.Status429TooManyRequests, new SignErrorResponse(
                    "RATE_LIMITED",
                    $"Demo modu IP başına saatte {_demoLimiter.MaxPerHour} imzaya sınırlı. " +
                    $"~{Math.Max(1, (int)retryAfter.TotalMinutes)} dk sonra tekrar dene."));
            }
            return null;
        }

        // The `!= true` comparison treats a null User or Identity as unauthenticated rather than
        // throwing.
        if (User?.Identity?.IsAuthenticated != true)
        {
            return Unauthorized(new SignErrorResponse(
                "UNAUTHORIZED",
                "Bu sertifika için API key gerekli (X-ZalviRel-Api-Key header). " +
                "Demo cert ile anonim imzalama için certificateAlias=\"demo\" kullan."));
        }
        return null;
    }

    /// <summary>
    /// CAdES signing per RFC 5126. The <paramref name="request"/>'s Profile
    /// field selects baseline-level addition:
    /// <list type="bullet">
    /// <item><c>BES</c> (default): CMS only.</item>
    /// <item><c>T</c>: BES + signature timestamp via the configured TSA.</item>
    /// <item><c>ESXLong</c>: T + revocation evidence (CRL + OCSP).</item>
    /// </list>
    /// T and ESX-L both require the server to have <c>ZALVIREL__TSA_URI</c>
    /// configured; the request returns 501 if not.
    /// </summary>
    [HttpPost("cades")]
    public async Task<IActionResult> SignCades([FromBody] SignCadesRequest request)
    {
        if (request is null || string.IsNullOrWhiteSpace(request.Content))
        {
            return BadRequest(new SignErrorResponse(
                "INVALID_BODY",
                "JSON body must include a non-empty 'content' field (Base64)."));
        }

        // The oversize flag is the only thing that separates a 413 for too-large content from a
        // 400 for bad Base64. Both failures return the same error type.
        if (!TryDecodeContent(request.Content, out var content, out var oversize, out var error))
        {
            return oversize
                ? StatusCode(StatusCodes.Status413PayloadTooLarge, error)
                : BadRequest(error);
        }

        // An empty or whitespace profile is not an error; it resolves to BES.
        if (!TryParseCadesProfile(request.Profile, out var profile, out var profileError))
        {
            return BadRequest(profileError);
        }

        // An empty digest defaults to SHA-256.
        if (!TryParseDigest(request.DigestAlgorithm, out var digest, out var digestError))
        {
            return BadRequest(digestError);
        }

        // Profile-T needs a TSA. Surface 501 early so the client sees the
        // unimplemented-config error before we touch the cert store.
        if (profile is CadesProfile.T or CadesProfile.ESXLong &&
            _serverOptions.TimestampAuthorityUri is null)
        {
            // Reached only for T or ESXLong without a TSA URI. BuildTsaClient relies on this check
            // because it dereferences the URI with `!`.
            return StatusCode(StatusCodes.Status501NotImplemented, new SignErrorResponse(
                "PROFILE_NOT_IMPLEMENTED",
                $"CAdES-{profile} requires ZALVIREL__TSA_URI to be configured. " +
                "Currently unset on this host."));
        }

        // A blank alias falls back to the registry default, so the access decision follows the
        // default alias. If the default alias is "demo", anonymous callers get the public,
        // rate-limited path.
        var resolvedAlias = string.IsNullOrWhiteSpace(request.CertificateAlias)
            ? _certs.DefaultAlias
            : request.CertificateAlias.Trim();

        // Access control runs after all validation, so malformed requests get a 400 without
        // consuming a demo quota slot.
        if (RequireAuthOrDemoQuota(resolvedAlias) is { } rejection) return rejection;

        // From here this method owns the certificate; the finally block disposes it on every exit,
        // including error responses.
        var cert = _certs.TryResolve(request.CertificateAlias);
        if (cert is null)
        {
            return NotFound(new SignErrorResponse(
                "CERTIFICATE_NOT_FOUND",
                $"No server certificate matches alias '{request.CertificateAlias ?? "(default)"}'. " +
                "Use GET /v1/certs/list to discover available aliases."));
        }

        try
        {
            var signerOptions = new CadesSignerOptions
            {
                DigestAlgorithm = digest,
                Detached = request.Detached
            };

            byte[] cms;
            // ESXLong builds its HTTP resolver, CRL and OCSP clients per request. The using
            // declarations dispose them when this block ends, after the awaited signing completes.
            if (profile == CadesProfile.ESXLong)
            {
                // ESX-L: build a fresh resolver + revocation pair scoped to
                // this request so they get disposed afterwards.
                using var resolver = new ZalviRel.Validation.HttpCertificateResolver();
                using var crlClient = new ZalviRel.Revocation.HttpCrlClient();
                using var ocspClient = new ZalviRel.Revocation.HttpOcspClient();
                var collector = new ZalviRel.Revocation.HttpRevocationCollector(crlClient, ocspClient);

                var tsaClient = BuildTsaClient();
                // The `as` cast yields null for a non-disposable client, and a using declaration
                // on null does nothing at disposal.
                using var tsaLifetime = tsaClient as IDisposable;
                var esxLong = new CadesEsxLongSigner(resolver, collector, tsaClient, signerOptions);
                // RequestAborted lets the network-bound signing stop when the client disconnects.
                cms = await esxLong.SignAsync(content, cert, HttpContext.RequestAborted).ConfigureAwait(false);
            }
            else if (profile == CadesProfile.T)
            {
                var tsaClient = BuildTsaClient();
                using var tsaLifetime = tsaClient as IDisposable;
                var signerT = new CadesTSigner(tsaClient, signerOptions);
                cms = await signerT.SignAsync(content, cert, HttpContext.RequestAborted).ConfigureAwait(false);
            }
            else
            {
                var signer = new CadesSigner(signerOptions);
                // BES signs synchronously with no TSA or revocation calls.
                cms = signer.Sign(content, cert);
            }

            var b64 = Convert.ToBase64String(cms);
            // Reports the canonical profile name, not the caller's spelling. For example, input
            // "cades-xl" is returned as "ESXLong".
            return Ok(new SignCadesResponse(
                b64,
                Container: "CAdES",
                Profile: profile switch
                {
                    CadesProfile.BES => "BES",
                    CadesProfile.T => "T",
                    CadesProfile.ESXLong => "ESXLong",
                    _ => "BES"
                },
                cert.Thumbprint,
                cert.Subject));
        }
        catch (CryptographicException ex)
        {
            // Only CryptographicException becomes a 500 with the exception message here.
            // Exceptions of other types are not translated by this action.
            return StatusCode(StatusCodes.Status500InternalServerError, new SignErrorResponse(
                "SIGNING_FAILED", ex.Message));
        }
        finally
        {
            // Runs whether signing succeeded, failed or threw, releasing the certificate resolved
            // above.
            cert.Dispose();
        }
    }

    /// <summary>
    /// XAdES signing. The <paramref name="request"/>'s Variant field picks the
    /// wire shape:
    ///
    /// <list type="bullet">
    /// <item><c>Enveloped</c> (default): the Signature element is placed inside the signed XML document.</item>
    /// <item><c>Enveloping</c>: the signed content is wrapped inside the Signature element.</item>
    /// <item><c>Detached</c>: returns a Signature document that references the payload via the supplied <c>documentUri</c>.</item>
    /// </list>
    /// </summary>
    [HttpPost("xades")]
    public IActionResult SignXades([FromBody] SignXadesRequest request)
    {
        if (request is null || string.IsNullOrWhiteSpace(request.Content))
        {
            return BadRequest(new SignErrorResponse(
                "INVALID_BODY",
                "JSON body must include a non-empty 'content' field (Base64)."));
        }

        // Uses the same decoding and 413/400 split as the CAdES action.
        if (!TryDecodeContent(request.Content, out var content, out var oversize, out var error))
        {
            return oversize
                ? StatusCode(StatusCodes.Status413PayloadTooLarge, error)
                : BadRequest(error);
        }

        // An empty variant resolves to Enveloped.
        if (!TryParseXadesVariant(request.Variant, out var variant, out var variantError))
        {
            return BadRequest(variantError);
        }

        if (!TryParseDigest(request.DigestAlgorithm, out var digest, out var digestError))
        {
            return BadRequest(digestError);
        }

        // Checked before access control, so a Detached request without a URI is rejected without
        // touching the demo quota.
        if (variant == XadesVariant.Detached && string.IsNullOrWhiteSpace(request.DocumentUri))
        {
            return BadRequest(new SignErrorResponse(
                "MISSING_DOCUMENT_URI",
                "Detached XAdES requires 'documentUri' — the URI that the Reference element will record."));
        }

        // Uses the same alias fallback as the CAdES action: a blank alias resolves to the registry
        // default for the access decision.
        var resolvedAlias = string.IsNullOrWhiteSpace(request.CertificateAlias)
            ? _certs.DefaultAlias
            : request.CertificateAlias.Trim();

        if (RequireAuthOrDemoQuota(resolvedAlias) is { } rejection) return rejection;

        var cert = _certs.TryResolve(request.CertificateAlias);
        if (cert is null)
        {
            return NotFound(new SignErrorResponse(
                "CERTIFICATE_NOT_FOUND",
                $"No server certificate matches alias '{request.CertificateAlias ?? "(default)"}'. " +
                "Use GET /v1/certs/list to discover available aliases."));
        }

        try
        {
            // One parsed digest drives all three settings, so the signature method, the reference
            // digest and the certificate digest always use the same hash family.
            var xadesOptions = new XadesSignerOptions
            {
                SignatureMethod = SignatureMethodFor(digest),
                DigestMethod = DigestMethodFor(digest),
                CertDigestAlgorithm = digest
            };
            var xades = new XadesSigner(xadesOptions);
            // Wraps the resolved certificate as the signer passed to each XAdES call.
            var signer = new ZalviRel.Abstractions.X509CertificateSigner(cert);

            // The discard arm handles Enveloped, the default variant.
            var signed = variant switch
            {
                XadesVariant.Enveloping => xades.SignEnveloping(content, signer),
                XadesVariant.Detached => xades.SignDetached(content, request.DocumentUri!, signer),
                _ => xades.Sign(content, signer),
            };

            var b64 = Convert.ToBase64String(signed);
            return Ok(new SignXadesResponse(
                b64,
                "XAdES",
                Variant: variant.ToString(),
                cert.Thumbprint,
                cert.Subject));
        }
        catch (Exception ex) when (ex is CryptographicException or InvalidOperationException or System.Xml.XmlException)
        {
            // The exception filter maps only cryptographic, invalid-operation and XML parsing
            // failures to a 500; other exception types are not caught here.
            return StatusCode(StatusCodes.Status500InternalServerError, new SignErrorResponse(
                "SIGNING_FAILED", ex.Message));
        }
        finally
        {
            // Disposes the certificate on every path after it was resolved.
            cert.Dispose();
        }
    }

    /// <summary>
    /// Upgrades an existing CAdES-BES CMS signature to CAdES-T by adding an
    /// RFC 3161 signature timestamp. The TSA credentials and policy OID come
    /// from <see cref="ZalviRelServerOptions"/> (env vars <c>ZALVIREL__TSA_*</c>).
    ///
    /// Input is the raw CMS bytes (base64-encoded), output is an updated
    /// CMS with an added signature timestamp. The CMS must contain exactly
    /// one signer; nothing is re-signed.
    ///
    /// Auth: anonymous callers are subject to the demo per-IP rate limit;
    /// otherwise the caller must be authenticated.
    /// </summary>
    [HttpPost("timestamp")]
    public async Task<IActionResult> Timestamp([FromBody] TimestampRequest request)
    {
        // This endpoint expects the CMS under 'cadesBes' rather than 'content'.
        if (request is null || string.IsNullOrWhiteSpace(request.CadesBes))
        {
            return BadRequest(new SignErrorResponse(
                "INVALID_BODY",
                "JSON body must include a non-empty 'cadesBes' field (Base64 CMS bytes)."));
        }

        // Timestamp upgrade doesn't sign anything itself. An anonymous caller uses "demo" as the
        // alias for quota purposes; an authenticated one is not held to the demo quota.
        if (User?.Identity?.IsAuthenticated != true && RequireAuthOrDemoQuota(DemoAlias) is { } rejection)
            return rejection;

        // Checked after access control. Unlike the CAdES action, the TSA check here does not
        // depend on a profile.
        if (_serverOptions.TimestampAuthorityUri is null)
        {
            return StatusCode(StatusCodes.Status501NotImplemented, new SignErrorResponse(
                "TSA_NOT_CONFIGURED",
                "Sunucuda zaman damgası servisi tanımlı değil (ZALVIREL__TSA_URI)."));
        }

        byte[] cadesBesBytes;
        try
        {
            // Decoded inline rather than through TryDecodeContent, so the error texts differ but
            // the size cap below is the same.
            cadesBesBytes = Convert.FromBase64String(request.CadesBes);
        }
        catch (FormatException)
        {
            return BadRequest(new SignErrorResponse(
                "INVALID_CONTENT",
                "cadesBes geçerli Base64 olmalı."));
        }

        // Uses the same byte limit as the signing endpoints and also returns 413 when it is
        // exceeded.
        if (cadesBesBytes.Length > MaxPayloadBytes)
        {
            return StatusCode(StatusCodes.Status413PayloadTooLarge, new SignErrorResponse(
                "INVALID_PAYLOAD_SIZE",
                $"cadesBes {MaxPayloadBytes:N0} byte sınırını aştı."));
        }

        // Selects the hash used for the timestamp imprint; a blank value defaults to SHA-256.
        if (!TryParseDigest(request.ImprintHashAlgorithm, out var digest, out var digestError))
        {
            return BadRequest(digestError);
        }

        try
        {
            // Parses with BouncyCastle only to count signers. Malformed bytes throw CmsException,
            // which is turned into a 400 below.
            var cms = new Org.BouncyCastle.Cms.CmsSignedData(cadesBesBytes);
            var signerInfos = cms.GetSignerInfos().GetSigners().ToList();
            // Exactly one signer is required. For example, a CMS with two SignerInfos returns 400
            // and reports the count 2.
            if (signerInfos.Count != 1)
            {
                return BadRequest(new SignErrorResponse(
                    "INVALID_CMS",
                    $"CMS tek imzacı içermelidir; {signerInfos.Count} bulundu."));
            }

            var tsaClient = BuildTsaClient();
            using var tsaLifetime = tsaClient as IDisposable;
            // Works on the original input bytes; the parsed object above is used only for the
            // signer check.
            var stamped = await ZalviRel.Cades.CadesTSigner
                .AddTimestampAsync(
                    cadesBesBytes,
                    tsaClient,
                    imprintHashAlgorithm: digest,
                    cancellationToken: HttpContext.RequestAborted)
                .ConfigureAwait(false);

            return Ok(new TimestampResponse(Convert.ToBase64String(stamped), "CAdES-T"));
        }
        catch (Org.BouncyCastle.Cms.CmsException ex)
        {
            // Listed before the general catch so that parse failures give a 400 rather than a 500.
            return BadRequest(new SignErrorResponse("INVALID_CMS", "CMS bytes parse edilemedi: " + ex.Message));
        }
        catch (Exception ex)
        {
            // Everything else becomes a 500, including the InvalidOperationException
            // BuildTsaClient throws for a non-numeric customer ID.
            return StatusCode(StatusCodes.Status500InternalServerError, new SignErrorResponse(
                "TIMESTAMP_FAILED", ex.Message));
        }
    }

    /// <summary>
    /// Builds an ITimestampClient with the auth scheme picked from
    /// <see cref="ZalviRelServerOptions.TimestampAuthScheme"/>:
    ///   - "Basic" (default) → username/password client.
    ///   - "KamuSM" / "Kamu-SM" / "Tubitak" → KamuSM client. Username
    ///     must be a numeric customer ID.
    /// </summary>
    private ZalviRel.Timestamping.ITimestampClient BuildTsaClient()
    {
        // Callers check the URI for null before calling, which is why the null-forgiving operator
        // is used here.
        var uri = _serverOptions.TimestampAuthorityUri!;
        // A null scheme means Basic. Trimming and upper-casing make matching case-insensitive, so
        // " Kamu-SM " becomes "KAMU-SM".
        var scheme = (_serverOptions.TimestampAuthScheme ?? "Basic").Trim().ToUpperInvariant();
        if (scheme is "KAMUSM" or "KAMU-SM" or "TUBITAK")
        {
            // KamuSM "username" is actually the numeric customer ID.
            if (!int.TryParse(_serverOptions.TimestampUsername, out var customerId))
            {
                // Thrown inside the callers' try blocks. The timestamp action maps it to a 500;
                // the CAdES action's CryptographicException handler does not catch it.
                throw new System.InvalidOperationException(
                    "KamuSM auth scheme requires ZALVIREL__TSA_USERNAME to be a numeric customer ID.");
            }
            // A null password is sent as an empty string; the policy OID may be null.
            return new ZalviRel.Timestamping.KamuSmTimestampClient(
                uri,
                customerId,
                _serverOptions.TimestampPassword ?? "",
                policyOid: _serverOptions.TimestampPolicyOid);
        }

        // Any other scheme value, including unrecognised text, falls through to this
        // username/password client, and null credentials pass through unchanged.
        return new ZalviRel.Timestamping.HttpTimestampClient(
            new ZalviRel.Timestamping.TimestampClientOptions(uri)
            {
                Username = _serverOptions.TimestampUsername,
                Password = _serverOptions.TimestampPassword,
                PolicyOid = _serverOptions.TimestampPolicyOid
            });
    }

    /// <summary>
    /// On success, error is null and content holds the decoded bytes. On bad Base64, content is
    /// empty and oversize is false. On too-large input, oversize is true.
    /// </summary>
    private static bool TryDecodeContent(string value, out byte[] content, out bool oversize, out SignErrorResponse? error)
    {
        oversize = false;
        content = Array.Empty<byte>();

        try
        {
            content = Convert.FromBase64String(value);
        }
        catch (FormatException)
        {
            error = new SignErrorResponse("INVALID_CONTENT", "content must be valid Base64.");
            return false;
        }

        // Example: if the limit were 10 bytes, "AAAAAAAAAAAAAAAA" (16 characters) decodes to 12
        // bytes and is rejected as oversize.
        if (content.Length > MaxPayloadBytes)
        {
            oversize = true;
            error = new SignErrorResponse(
                "INVALID_PAYLOAD_SIZE",
                $"content exceeds the {MaxPayloadBytes:N0} byte limit.");
            return false;
        }

        error = null;
        return true;
    }

    /// <summary>
    /// Blank input is accepted as BES. Each profile accepts a bare and a "CADES-" prefixed
    /// spelling, and ESXLong also accepts XL.
    /// </summary>
    private static bool TryParseCadesProfile(string? value, out CadesProfile profile, out SignErrorResponse? error)
    {
        profile = CadesProfile.BES;
        if (string.IsNullOrWhiteSpace(value))
        {
            error = null;
            return true;
        }
        // Input is trimmed and upper-cased before matching, so " cades-xl " maps to ESXLong.
        switch (value.Trim().ToUpperInvariant())
        {
            case "BES":
            case "CADES-BES":
                profile = CadesProfile.BES;
                error = null;
                return true;
            case "T":
            case "CADES-T":
                profile = CadesProfile.T;
                error = null;
                return true;
            case "ESXLONG":
            case "CADES-ESXLONG":
            case "XL":
            case "CADES-XL":
                profile = CadesProfile.ESXLong;
                error = null;
                return true;
            default:
                error = new SignErrorResponse(
                    "INVALID_PROFILE",
                    $"Unknown CAdES profile '{value}'. Allowed: BES, T, ESXLong.");
                return false;
        }
    }

    /// <summary>
    /// Blank input yields Enveloped. Matching is trimmed and case-insensitive, with no alternate
    /// spellings.
    /// </summary>
    private static bool TryParseXadesVariant(string? value, out XadesVariant variant, out SignErrorResponse? error)
    {
        variant = XadesVariant.Enveloped;
        if (string.IsNullOrWhiteSpace(value))
        {
            error = null;
            return true;
        }
        switch (value.Trim().ToUpperInvariant())
        {
            case "ENVELOPED":
                variant = XadesVariant.Enveloped;
                error = null;
                return true;
            case "ENVELOPING":
                variant = XadesVariant.Enveloping;
                error = null;
                return true;
            case "DETACHED":
                variant = XadesVariant.Detached;
                error = null;
                return true;
            default:
                error = new SignErrorResponse(
                    "INVALID_VARIANT",
                    $"Unknown XAdES variant '{value}'. Allowed: Enveloped, Enveloping, Detached.");
                return false;
        }
    }

    /// <summary>
    /// Internal so other code in the assembly can share the same digest rules. Blank input yields
    /// SHA256 and a null error.
    /// </summary>
    internal static bool TryParseDigest(string? value, out HashAlgorithmName algorithm, out SignErrorResponse? error)
    {
        algorithm = HashAlgorithmName.SHA256;
        if (string.IsNullOrWhiteSpace(value))
        {
            error = null;
            return true;
        }

        // Hyphenated and plain forms are both accepted; for example, "sha-384" becomes "SHA-384"
        // and maps to SHA384.
        switch (value.Trim().ToUpperInvariant())
        {
            case "SHA256":
            case "SHA-256":
                algorithm = HashAlgorithmName.SHA256;
                error = null;
                return true;
            case "SHA384":
            case "SHA-384":
                algorithm = HashAlgorithmName.SHA384;
                error = null;
                return true;
            case "SHA512":
            case "SHA-512":
                algorithm = HashAlgorithmName.SHA512;
                error = null;
                return true;
            default:
                error = new SignErrorResponse(
                    "INVALID_DIGEST_ALGORITHM",
                    $"Unknown digest '{value}'. Allowed: SHA256, SHA384, SHA512.");
                return false;
        }
    }

    /// <summary>
    /// Maps a digest into the matching XMLDSig RSA signature-method URI.
    /// </summary>
    private static string SignatureMethodFor(HashAlgorithmName hash) => hash.Name switch
    {
        "SHA256" => "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256",
        "SHA384" => "http://www.w3.org/2001/04/xmldsig-more#rsa-sha384",
        "SHA512" => "http://www.w3.org/2001/04/xmldsig-more#rsa-sha512",
        _ => "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256",
    };

    /// <summary>
    /// Maps a digest into the matching XMLDSig/XAdES Reference DigestMethod URI.
    /// </summary>
    private static string DigestMethodFor(HashAlgorithmName hash) => hash.Name switch
    {
        "SHA256" => "http://www.w3.org/2001/04/xmlenc#sha256",
        "SHA384" => "http://www.w3.org/2001/04/xmldsig-more#sha384",
        "SHA512" => "http://www.w3.org/2001/04/xmlenc#sha512",
        _ => "http://www.w3.org/2001/04/xmlenc#sha256",
    };

    /// <summary>
    /// BES is declared first, so default(CadesProfile) is BES, which matches the parser's default.
    /// </summary>
    private enum CadesProfile
    {
        BES,
        T,
        ESXLong
    }
}
