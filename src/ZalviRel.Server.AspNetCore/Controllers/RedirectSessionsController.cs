/*
 * Integrator-facing redirect-sign endpoints. Every action except Deliver resolves the integrator
 * from the API key header through Integrator(), and answers 404 for sessions owned by another
 * integrator, the same as for unknown ones. Create checks, in order: the key, the per-integrator
 * create limit, the quota, the body, the return mode, the digest, the URLs and the Base64. It then
 * builds a session request carrying the integrator's HMAC secret and TSA settings. Deliver needs
 * no key and consumes the one-time POST delivery. All errors use the RedirectSignErrorResponse
 * shape through Error.
 */
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using ZalviRel.Cades;
using ZalviRel.Server.AspNetCore.Authentication;
using ZalviRel.Server.AspNetCore.Integrators;
using ZalviRel.Server.AspNetCore.Models;
using ZalviRel.Server.AspNetCore.RateLimiting;
using ZalviRel.Server.RedirectSession;

namespace ZalviRel.Server.AspNetCore.Controllers;

/// <summary>
/// Integrator side of the redirect-sign flow. The integrator authenticates with its API key in the
/// <c>X-ZalviRel-Api-Key</c> header and sees only its own sessions:
/// <c>POST /api/v1/sessions</c> (create), <c>GET /api/v1/sessions/{id}</c> (status),
/// <c>GET /api/v1/sessions/{id}/result</c> and <c>/result/full</c>, <c>POST /api/v1/sessions/{id}/cancel</c>.
/// <c>GET /api/v1/sessions/{id}/deliver</c> is the page the browser is sent to in POST return mode:
/// it posts the signed result to the integrator's return URL, once.
/// </summary>
[ApiController]
[AllowAnonymous]
[Route("api/v1/sessions")]
public sealed class RedirectSessionsController : ControllerBase
{
    private readonly IRedirectSignSession _sessions;
    private readonly IIntegratorRegistry _integrators;
    private readonly IIntegratorQuota _quota;
    /// <summary>
    /// The create limiter is keyed by integrator id; the result limiter by client IP.
    /// </summary>
    private readonly RedirectSignRateLimiter _createLimiter;
    private readonly RedirectSignResultRateLimiter _resultLimiter;

    public RedirectSessionsController(
        IRedirectSignSession sessions,
        IIntegratorRegistry integrators,
        IIntegratorQuota quota,
        RedirectSignRateLimiter createLimiter,
        RedirectSignResultRateLimiter resultLimiter)
    {
        _sessions = sessions;
        _integrators = integrators;
        _quota = quota;
        _createLimiter = createLimiter;
        _resultLimiter = resultLimiter;
    }

    [HttpPost("")]
    public async Task<IActionResult> Create([FromBody] RedirectSignCreateRequest request)
    {
        if (Integrator() is not { } integrator) return Error(StatusCodes.Status401Unauthorized, "UNAUTHORIZED", "A valid integrator API key is required (X-ZalviRel-Api-Key header).");
        // The rate limit is checked before the quota, so throttled calls use no quota. The quota
        // is consumed before the body is validated, so a request rejected below still counts.
        if (!_createLimiter.TryAcquire(integrator.IntegratorId, out var retryAfter)) return RateLimited(retryAfter);
        if ((await _quota.TryConsumeAsync(integrator.IntegratorId, HttpContext.RequestAborted).ConfigureAwait(false)).Status == IntegratorQuotaStatus.Exceeded)
        {
            return Error(StatusCodes.Status429TooManyRequests, "QUOTA_EXCEEDED", "The integrator's quota for this period is used up.");
        }

        if (request is null || string.IsNullOrWhiteSpace(request.DocumentBase64) ||
            string.IsNullOrWhiteSpace(request.SuccessRedirectUrl) || string.IsNullOrWhiteSpace(request.Nonce))
        {
            return Error(StatusCodes.Status400BadRequest, "INVALID_BODY", "JSON body must include 'documentBase64', 'successRedirectUrl' and 'nonce'.");
        }

        // A missing returnMode defaults to Redirect; IsDefined rejects numeric values outside the
        // enum.
        if (!Enum.TryParse<RedirectReturnMode>(request.ReturnMode ?? nameof(RedirectReturnMode.Redirect), ignoreCase: true, out var returnMode) ||
            !Enum.IsDefined(returnMode))
        {
            return Error(StatusCodes.Status400BadRequest, "INVALID_RETURN_MODE", "returnMode must be Redirect or Post.");
        }

        // The digest parser's own error is discarded in favour of this fixed message.
        if (!SignController.TryParseDigest(request.DigestAlgorithm, out var digest, out _)) return Error(StatusCodes.Status400BadRequest, "INVALID_DIGEST_ALGORITHM", "digestAlgorithm must be SHA256, SHA384 or SHA512.");

        // The ?? chain stops at the first error. Success and cancel URLs are checked against the
        // redirect allow list, the callback URL against the callback list, and null optional URLs
        // pass.
        if ((UrlError(request.SuccessRedirectUrl, integrator.RedirectDomainAllow) ??
             UrlError(request.CancelRedirectUrl, integrator.RedirectDomainAllow) ??
             UrlError(request.CallbackUrl, integrator.CallbackDomainAllow)) is { } urlError)
        {
            return Error(StatusCodes.Status400BadRequest, "URL_NOT_ALLOWED", urlError);
        }

        byte[] document;
        try
        {
            document = Convert.FromBase64String(request.DocumentBase64);
        }
        catch (FormatException)
        {
            return Error(StatusCodes.Status400BadRequest, "INVALID_CONTENT", "documentBase64 must be valid Base64.");
        }

        RedirectSessionCreateResult created;
        try
        {
            // A missing TTL is passed as 0. Argument errors map to 400 and unsupported profiles to
            // 501.
            created = await _sessions.CreateSessionAsync(new RedirectSessionRequest(
                document,
                request.CallbackUrl,
                request.SuccessRedirectUrl,
                request.Nonce,
                Options: new CadesSignerOptions { DigestAlgorithm = digest },
                SignatureProfile: request.SignatureProfile,
                DocumentDisplayName: request.DocumentName,
                TtlMinutes: request.TtlMinutes ?? 0,
                CancelRedirectUrl: request.CancelRedirectUrl,
                IntegratorId: integrator.IntegratorId,
                CallbackHmacSecret: integrator.HmacSecret,
                Metadata: request.Metadata,
                ReturnMode: returnMode,
                Timestamp: integrator.Tsa), HttpContext.RequestAborted).ConfigureAwait(false);
        }
        catch (ArgumentException ex)
        {
            return Error(StatusCodes.Status400BadRequest, "INVALID_SESSION", ex.Message);
        }
        catch (NotSupportedException ex)
        {
            return Error(StatusCodes.Status501NotImplemented, "PROFILE_NOT_IMPLEMENTED", ex.Message);
        }

        // A new session is always reported as Pending. The timestamped flag comes from parsing the
        // requested profile again with ParseOrDefault.
        return Ok(new RedirectSignCreateResponse(
            created.SessionId,
            created.RedirectUrl,
            created.ExpiresAt.ToString("O"),
            nameof(RedirectSessionStatus.Pending),
            RedirectSignatureProfile.ParseOrDefault(request.SignatureProfile).IsTimestamped));
    }

    [HttpGet("{id}")]
    public async Task<IActionResult> Status(string id)
    {
        if (Integrator() is not { } integrator) return Error(StatusCodes.Status401Unauthorized, "UNAUTHORIZED", "A valid integrator API key is required (X-ZalviRel-Api-Key header).");
        // Ownership is judged from the result's IntegratorId. A null result fails the comparison,
        // so the answer is 404.
        var result = await _sessions.GetResultAsync(id, HttpContext.RequestAborted).ConfigureAwait(false);
        var info = await _sessions.GetSessionInfoAsync(id, HttpContext.RequestAborted).ConfigureAwait(false);
        if (info is null || result?.IntegratorId != integrator.IntegratorId) return NotFoundError(id);
        return Ok(SessionRelayController.ToStatusResponse(info));
    }

    [HttpGet("{id}/result")]
    public Task<IActionResult> Result(string id) => ResultAsync(id, full: false);

    /// <summary>As <c>result</c>, plus the signer certificate and the integrator's metadata.</summary>
    [HttpGet("{id}/result/full")]
    public Task<IActionResult> ResultFull(string id) => ResultAsync(id, full: true);

    [HttpPost("{id}/cancel")]
    public async Task<IActionResult> Cancel(string id)
    {
        if (Integrator() is not { } integrator) return Error(StatusCodes.Status401Unauthorized, "UNAUTHORIZED", "A valid integrator API key is required (X-ZalviRel-Api-Key header).");
        var result = await _sessions.GetResultAsync(id, HttpContext.RequestAborted).ConfigureAwait(false);
        // Same ownership check as Status, done before cancelling.
        if (result?.IntegratorId != integrator.IntegratorId) return NotFoundError(id);
        return await SessionRelayController.CancelAsync(this, _sessions, id, "Cancelled by the integrator").ConfigureAwait(false);
    }

    /// <summary>An auto-submitting form that posts the signed result to the integrator's return URL (POST return mode, once).</summary>
    [HttpGet("{id}/deliver")]
    public async Task<IActionResult> Deliver(string id)
    {
        // consume: true takes the delivery in this request. The outcome's name, upper-cased,
        // becomes the error code; NotFound maps to 404 and any other outcome to 409.
        var delivery = await _sessions.GetPostDeliveryAsync(id, consume: true, HttpContext.RequestAborted).ConfigureAwait(false);
        if (delivery?.Delivery is not { } d)
        {
            return Error(delivery?.Outcome == RedirectPostDeliveryOutcome.NotFound ? StatusCodes.Status404NotFound : StatusCodes.Status409Conflict,
                (delivery?.Outcome ?? RedirectPostDeliveryOutcome.NotFound).ToString().ToUpperInvariant(),
                $"Redirect-sign session '{id}' has no result to deliver ({delivery?.Outcome}).");
        }

        var fields = new (string Name, string Value)[]
        {
            ("integratorId", d.IntegratorId), ("sessionId", d.SessionId), ("status", d.Status), ("nonce", d.Nonce),
            ("metadata", d.MetadataJson), ("completedAt", d.CompletedAt), ("signedContentBase64", d.SignedContentBase64),
            ("signerCertificateBase64", d.SignerCertificateBase64), ("payload", d.Payload), ("signature", d.Signature),
        };
        // The return URL and every field value are HTML-encoded before going into attributes; the
        // field names are fixed literals.
        var html = new StringBuilder("<!DOCTYPE html><html><body onload=\"document.forms[0].submit()\">")
            .Append("<form method=\"post\" action=\"").Append(WebUtility.HtmlEncode(d.ReturnUrl)).Append("\">");
        foreach (var (name, value) in fields)
        {
            html.Append("<input type=\"hidden\" name=\"").Append(name).Append("\" value=\"").Append(WebUtility.HtmlEncode(value)).Append("\">");
        }

        // Without scripts, the user submits the form with this button.
        html.Append("<noscript><button type=\"submit\">Continue</button></noscript></form></body></html>");
        return Content(html.ToString(), "text/html; charset=utf-8");
    }

    private async Task<IActionResult> ResultAsync(string id, bool full)
    {
        if (Integrator() is not { } integrator) return Error(StatusCodes.Status401Unauthorized, "UNAUTHORIZED", "A valid integrator API key is required (X-ZalviRel-Api-Key header).");
        if (!_resultLimiter.TryAcquire(HttpContext.Connection.RemoteIpAddress?.ToString() ?? "0.0.0.0", out var retryAfter)) return RateLimited(retryAfter);
        var result = await _sessions.GetResultAsync(id, HttpContext.RequestAborted).ConfigureAwait(false);
        if (result is null || result.IntegratorId != integrator.IntegratorId) return NotFoundError(id);

        // Empty signed content is sent as null. The certificate and metadata are included only for
        // the full result.
        return Ok(new RedirectSignResultResponse(
            result.SessionId,
            result.Status.ToString(),
            result.SignedContentCms.Length > 0 ? Convert.ToBase64String(result.SignedContentCms) : null,
            full && result.SignerCertDer is not null ? Convert.ToBase64String(result.SignerCertDer) : null,
            result.CompletedAt?.ToString("O"),
            result.Nonce ?? "",
            full ? result.Metadata : null,
            result.ContentType,
            result.FileExtension,
            result.Timestamped));
    }

    /// <summary>
    /// Null when the header is absent or the key resolves to no integrator.
    /// </summary>
    private IntegratorRecord? Integrator() =>
        Request.Headers.TryGetValue(ApiKeyAuthenticationHandler.HeaderName, out var key) &&
        _integrators.TryResolveByApiKey(key.ToString(), out var integrator)
            ? integrator
            : null;

    /// <summary>Null when <paramref name="url"/> is empty or an http(s) URL on an allowed, non-private host.</summary>
    private static string? UrlError(string? url, IReadOnlyList<string> allowedDomains)
    {
        // Empty means "not given", which is allowed for the optional cancel and callback URLs; the
        // success URL was already required above.
        if (string.IsNullOrEmpty(url)) return null;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            return $"'{url}' is not an absolute http(s) URL.";
        }

        // The host is rejected when HostSsrfPolicy classes it as Forbidden or when it is not on
        // the integrator's allow list.
        return HostSsrfPolicy.Classify(uri.DnsSafeHost) == HostSsrfPolicy.HostClass.Forbidden || !RedirectSignSession.HostAllowed(url, allowedDomains)
            ? $"The host of '{url}' is not allowed for this integrator."
            : null;
    }

    private IActionResult RateLimited(TimeSpan retryAfter)
    {
        // Whole seconds, truncated: a 2.9-second wait is sent as "2".
        Response.Headers.Append("Retry-After", ((int)retryAfter.TotalSeconds).ToString());
        return Error(StatusCodes.Status429TooManyRequests, "RATE_LIMITED", "Too many requests; retry later.");
    }

    private IActionResult NotFoundError(string id) =>
        Error(StatusCodes.Status404NotFound, "SESSION_NOT_FOUND", $"Redirect-sign session '{id}' not found, expired, or already completed.");

    private ObjectResult Error(int status, string error, string message) =>
        StatusCode(status, new RedirectSignErrorResponse(error, message));
}
