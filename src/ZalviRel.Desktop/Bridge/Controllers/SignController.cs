/*
 * Validates a signing request, asks the user in the desktop app to approve and sign it, and
 * returns the signed content either in the response or through a queued webhook job. Post checks
 * the body and then branches on ?delivery. Both branches share RequestUserSignedBlobAsync, which
 * waits at most five minutes for the user's decision. The webhook branch checks the discovery host
 * against AllowedOrigins, fetches the webhook spec and requires the queue before asking the user.
 * It then enqueues a WebhookJob and answers 202 with a URL for the status endpoint.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using ZalviRel.Desktop.Bridge.Webhook;

namespace ZalviRel.Desktop.Bridge.Controllers;

/// <summary>
/// Kasıtlı anonim: koruma, kullanıcının Desktop'ta verdiği onay/iptal kararıdır.
/// Webhook teslimatında discovery host'u izinli origin listesiyle sınırlanır.
/// </summary>
[ApiController]
[Route("api/sign")]
public sealed class SignController : ControllerBase
{
    /// <summary>
    /// Kullanıcı kararı (onay / iptal) için üst zaman sınırı (5 dk).
    /// Süre dolduğunda iç CancellationTokenSource iptal edilir ve
    /// 504 user_decision_timeout döndürülür.
    /// </summary>
    private static readonly TimeSpan UserDecisionTimeout = TimeSpan.FromMinutes(5);

    /// <summary>
    /// AllowedOrigins from these options is the only input to IsDiscoveryHostAllowed.
    /// </summary>
    private readonly BridgeOptions _options;
    /// <summary>
    /// May be null; then only webhook delivery fails, with 503, and sync delivery still works.
    /// </summary>
    private readonly WebhookQueue? _webhookQueue;

    public SignController(
        BridgeOptions options,
        WebhookQueue? webhookQueue = null)
    {
        _options = options;
        _webhookQueue = webhookQueue;
    }

    [HttpPost]
    public async Task<IActionResult> Post(
        [FromBody] SignRequest? request,
        [FromQuery(Name = "delivery")] string? delivery = null,
        [FromQuery(Name = "discovery")] string? discovery = null)
    {
        if (request is null || string.IsNullOrWhiteSpace(request.ContentBase64) || string.IsNullOrWhiteSpace(request.Format))
        {
            return BadRequest(new { error = "invalid_body", message = "JSON body must include contentBase64 and format." });
        }

        try
        {
            // Decoding here only validates the input; the bytes are discarded and the original
            // string is what is sent to the desktop app.
            Convert.FromBase64String(request.ContentBase64);
        }
        catch (FormatException)
        {
            return BadRequest(new { error = "invalid_base64" });
        }

        // Both deliveries require documentUri for xades-detached, before the user is asked.
        if ((request.Format ?? "").Trim().ToLowerInvariant() == "xades-detached" && string.IsNullOrWhiteSpace(request.DocumentUri))
        {
            // Format is trimmed and lowercased first, so ' XAdES-Detached ' also has to carry
            // documentUri.
            return BadRequest(new { error = "missing_document_uri", message = "'xades-detached' biçimi için JSON gövdesinde 'documentUri' alanı zorunludur." });
        }

        // Only 'webhook', after trimming and lowercasing, selects the webhook path; null, 'sync'
        // or any other value such as 'async' falls through to sync delivery.
        if ((delivery ?? "sync").Trim().ToLowerInvariant() == "webhook")
        {
            return await HandleWebhookDeliveryAsync(request, discovery).ConfigureAwait(false);
        }
        return await HandleSyncDeliveryAsync(request).ConfigureAwait(false);
    }

    private async Task<IActionResult> HandleSyncDeliveryAsync(SignRequest request)
    {
        var originHeader = HttpContext.Request.Headers.Origin.FirstOrDefault();
        // The Origin header may be absent, for example on same-origin or non-browser calls; it is
        // then passed on as null.
        var (decision, timedOut) = await RequestUserSignedBlobAsync(request, originHeader).ConfigureAwait(false);
        if (timedOut)
        {
            return StatusCode(StatusCodes.Status504GatewayTimeout, new { error = "user_decision_timeout", message = "Kullanıcı onayı 5 dakika içinde gelmedi." });
        }

        if (!decision!.Approved)
        {
            // When the decision carries no error code, 'user_rejected' is reported.
            return StatusCode(StatusCodes.Status403Forbidden, new { error = decision.Error ?? "user_rejected" });
        }

        return Ok(new { signedContentBase64 = decision.SignedContentBase64, format = request.Format });
    }

    private async Task<IActionResult> HandleWebhookDeliveryAsync(SignRequest request, string? discovery)
    {
        // A relative value such as '/spec.json' fails TryCreate and gets 400 before any host
        // check.
        if (string.IsNullOrWhiteSpace(discovery) || !Uri.TryCreate(discovery, UriKind.Absolute, out var discoveryUri))
        {
            return BadRequest(new { error = "invalid_discovery", message = "?delivery=webhook için ?discovery=https://... mutlak URL'i gerekli." });
        }

        if (!IsDiscoveryHostAllowed(discoveryUri.Host))
        {
            return StatusCode(StatusCodes.Status403Forbidden, new { error = "discovery_host_not_allowed", host = discoveryUri.Host });
        }

        WebhookSpec spec;
        try
        {
            var discoveryClient = new WebhookDiscoveryClient(null, false);
            spec = await discoveryClient.FetchAsync(discoveryUri, HttpContext.RequestAborted).ConfigureAwait(false);
        }
        catch (WebhookSecurityException ex)
        {
            // A security rejection from discovery maps to 403, while any other discovery failure
            // maps to 502.
            return StatusCode(StatusCodes.Status403Forbidden, new { error = "discovery_blocked", message = ex.Message });
        }
        catch (WebhookDiscoveryException ex)
        {
            return StatusCode(StatusCodes.Status502BadGateway, new { error = "discovery_failed", message = ex.Message });
        }

        // The queue is checked before the user is asked, so no signature is made only to be thrown away.
        if (_webhookQueue is null)
        {
            return StatusCode(StatusCodes.Status503ServiceUnavailable, new { error = "webhook_queue_unavailable" });
        }

        var origin = HttpContext.Request.Headers.Origin.FirstOrDefault();
        var (decision, timedOut) = await RequestUserSignedBlobAsync(request, origin).ConfigureAwait(false);
        if (timedOut)
        {
            return StatusCode(StatusCodes.Status504GatewayTimeout, new { error = "user_decision_timeout", message = "Kullanıcı onayı 5 dakika içinde gelmedi." });
        }

        if (!decision!.Approved)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new { error = decision.Error ?? "user_rejected" });
        }

        // The caller's Authorization header, if present, is stored on the job so the queue can
        // forward it later.
        var forwardedAuthorization = HttpContext.Request.Headers.Authorization.FirstOrDefault();
        // Format "N" gives 32 hex digits without hyphens, so the id can sit in statusUrl's query
        // string unescaped.
        var jobId = Guid.NewGuid().ToString("N");
        var job = new WebhookJob
        {
            JobId = jobId,
            DiscoveryUrl = discoveryUri.ToString(),
            WebhookUrl = spec.WebhookUrl,
            Spec = spec,
            Format = request.Format,
            SignedContentBase64 = decision.SignedContentBase64,
            DocumentId = null,
            ForwardedAuthorization = forwardedAuthorization,
            Origin = origin,
            EnqueuedAt = DateTimeOffset.UtcNow
        };

        try
        {
            _webhookQueue.Enqueue(job);
        }
        catch (Exception ex)
        {
            // The user has already signed at this point; on an enqueue failure the signed content
            // is not returned to the caller.
            return StatusCode(StatusCodes.Status500InternalServerError, new { error = "webhook_enqueue_failed", message = ex.Message });
        }

        // statusUrl points to the GET status action under the same api/sign route, which loads
        // this jobId from the queue.
        return StatusCode(StatusCodes.Status202Accepted, new
        {
            jobId,
            status = "queued",
            webhookUrl = spec.WebhookUrl,
            statusUrl = "/api/sign/status?jobId=" + jobId
        });
    }

    private static async Task<(SignIntentResult? Result, bool TimedOut)> RequestUserSignedBlobAsync(SignRequest request, string? origin)
    {
        // The timer starts when the source is created. Its token is the only cancellation passed
        // to RequestSignAsync, and the using statement disposes the source when the method
        // returns.
        using var cts = new CancellationTokenSource(UserDecisionTimeout);
        try
        {
            var result = await App.BridgeIntent
                .RequestSignAsync(request.ContentBase64, request.Format, origin, cts.Token, request.DocumentUri)
                .ConfigureAwait(false);
            return (result, false);
        }
        catch (OperationCanceledException)
        {
            // Any OperationCanceledException from RequestSignAsync becomes the timeout result,
            // which both delivery paths turn into 504.
            return (null, true);
        }
    }

    /// <summary>
    /// Matches the host either exactly or as a subdomain, ignoring case, scheme and port. With an
    /// allowed host H, both H and api.H pass, but xH fails because the suffix check needs a leading
    /// dot.
    /// </summary>
    private bool IsDiscoveryHostAllowed(string discoveryHost)
    {
        if (string.IsNullOrEmpty(discoveryHost))
        {
            return false;
        }

        foreach (var allowedOrigin in _options.AllowedOrigins)
        {
            // An entry that does not parse as an absolute URI is skipped rather than rejecting the
            // whole list.
            if (!Uri.TryCreate(allowedOrigin, UriKind.Absolute, out var allowedUri))
            {
                continue;
            }

            var allowedHost = allowedUri.Host;
            // Skipping an empty host matters because "." + "" would let any host ending in a dot
            // pass the suffix check.
            if (string.IsNullOrEmpty(allowedHost))
            {
                continue;
            }

            if (string.Equals(discoveryHost, allowedHost, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (discoveryHost.EndsWith("." + allowedHost, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        // An empty or fully unparsable AllowedOrigins list always ends here, so webhook delivery
        // answers 403.
        return false;
    }
}
