/*
 * Relays a desktop signing program's HTTP calls on one redirect-sign session to the session engine
 * behind IRedirectSignSession. Each action decodes Base64 from the JSON body into bytes or a
 * certificate, calls the engine with the request-abort token, and shapes the result into a
 * response model. Bad input is rejected before the engine is reached. Engine exceptions pass
 * through Run, which maps them to HTTP status codes with an error code and message. The expected
 * order is a GET, then prepare, then complete; cancel is its own call.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using ZalviRel.Server.AspNetCore.Models;
using ZalviRel.Server.RedirectSession;

namespace ZalviRel.Server.AspNetCore.Controllers;

/// <summary>
/// Desktop side of the redirect-sign flow, under the session URL the integrator hands out
/// (<c>SessionBaseUrl/session/{id}</c>): <c>GET</c> the session, <c>POST prepare</c> with the signer
/// certificate for the data to sign, <c>POST complete</c> with the raw signature, <c>POST cancel</c>.
/// The session id is the only credential. Errors are <see cref="RedirectSignErrorResponse"/>.
/// </summary>
[ApiController]
[AllowAnonymous]
[Route("session/{id}")]
public sealed class SessionRelayController : ControllerBase
{
    /// <summary>
    /// The engine every action delegates to, keyed by the route's id.
    /// </summary>
    private readonly IRedirectSignSession _sessions;
    /// <summary>
    /// Only SessionBaseUrl is read, to build the delivery URL that Complete returns in POST mode.
    /// </summary>
    private readonly RedirectSignSessionOptions _options;

    public SessionRelayController(IRedirectSignSession sessions, RedirectSignSessionOptions options)
    {
        _sessions = sessions;
        _options = options;
    }

    [HttpGet("")]
    public async Task<IActionResult> Get(string id)
    {
        var info = await _sessions.GetSessionInfoAsync(id, HttpContext.RequestAborted).ConfigureAwait(false);
        // A null info yields the same 404 body that Run produces for
        // RedirectSessionNotFoundException, so a GET and a POST report a missing session the same
        // way.
        return info is null ? NotFoundError(this, id) : Ok(ToStatusResponse(info));
    }

    [HttpPost("prepare")]
    public async Task<IActionResult> Prepare(string id, [FromBody] RedirectSignPrepareRequest request)
    {
        X509Certificate2 certificate;
        try
        {
            // A missing body or field is treated as an empty string, so it goes through the same
            // decode path as bad data instead of throwing on null.
            certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(request?.SignerCertificate ?? ""));
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            // The certificate is parsed before the session is looked up, so a malformed
            // certificate gives 400 INVALID_CERTIFICATE even when the id is unknown.
            return Error(this, StatusCodes.Status400BadRequest, "INVALID_CERTIFICATE", "signerCertificate must be a Base64 DER certificate.");
        }

        return await Run(this, id, async () =>
        {
            var data = await _sessions.PrepareForDesktopAsync(id, certificate, HttpContext.RequestAborted).ConfigureAwait(false);
            // The data to sign is sent as Base64, and the desktop returns its signature the same
            // way to complete.
            return Ok(new RedirectSignPrepareResponse(Convert.ToBase64String(data.DataToSign), data.Algorithm, data.DocumentDisplayName, data.Origin));
        }).ConfigureAwait(false);
    }

    /// <summary>In POST return mode the success URL is the delivery page, which posts the result on to the integrator.</summary>
    [HttpPost("complete")]
    public async Task<IActionResult> Complete(string id, [FromBody] RedirectSignCompleteRequest request)
    {
        // A null body, a missing field, or a blank field is rejected here, so only a non-blank
        // string reaches the Base64 decoder.
        if (string.IsNullOrWhiteSpace(request?.RawSignature))
        {
            return Error(this, StatusCodes.Status400BadRequest, "INVALID_BODY", "JSON body must include 'rawSignature' (Base64).");
        }

        byte[] rawSignature;
        try
        {
            rawSignature = Convert.FromBase64String(request?.RawSignature ?? "");
        }
        catch (FormatException)
        {
            return Error(this, StatusCodes.Status400BadRequest, "INVALID_SIGNATURE", "rawSignature must be valid Base64.");
        }

        return await Run(this, id, async () =>
        {
            await _sessions.CompleteAsync(id, rawSignature, HttpContext.RequestAborted).ConfigureAwait(false);
            // The session is read again after completion to get its new status and return mode;
            // the null-forgiving operator assumes the engine can still find a session it has just
            // completed.
            var info = (await _sessions.GetSessionInfoAsync(id, HttpContext.RequestAborted).ConfigureAwait(false))!;
            var successUrl = info.ReturnMode == RedirectReturnMode.Post
                ? _options.SessionBaseUrl.TrimEnd('/') + "/api/v1/sessions/" + id + "/deliver"
                : info.SuccessRedirectUrl ?? "";
            return Ok(new RedirectSignCompleteResponse(info.Status.ToString(), successUrl, info.ContentType, info.FileExtension,
                info.ReturnMode.ToString(), info.Timestamped));
        }).ConfigureAwait(false);
    }

    [HttpPost("cancel")]
    public Task<IActionResult> Cancel(string id) => CancelAsync(this, _sessions, id, "Cancelled by the user");

    /// <summary>
    /// Shared mapping to the status response. Enums become their names, and ExpiresAt uses the
    /// round-trip "O" format, so the offset and fractional seconds survive.
    /// </summary>
    internal static RedirectSignStatusResponse ToStatusResponse(RedirectSessionInfo info) => new(
        info.SessionId,
        info.Status.ToString(),
        info.DocumentDisplayName,
        info.Origin,
        info.ExpiresAt.ToString("O"),
        info.SuccessRedirectUrl,
        info.CancelRedirectUrl,
        info.ReturnMode.ToString(),
        info.Timestamped);

    /// <summary>
    /// Static and controller-parameterised, so any ControllerBase can cancel with its own reason.
    /// The response always says Cancelled, because a session that cannot be cancelled makes the
    /// engine throw, and Run turns that throw into an error response.
    /// </summary>
    internal static Task<IActionResult> CancelAsync(ControllerBase controller, IRedirectSignSession sessions, string id, string reason) =>
        Run(controller, id, async () =>
        {
            await sessions.CancelAsync(id, reason, controller.HttpContext.RequestAborted).ConfigureAwait(false);
            return controller.Ok(new RedirectSignCancelResponse(nameof(RedirectSessionStatus.Cancelled)));
        });

    /// <summary>Runs a session call, turning the engine's exceptions into error responses.</summary>
    private static async Task<IActionResult> Run(ControllerBase controller, string id, Func<Task<IActionResult>> call)
    {
        // Catch order matters: ArgumentNullException derives from ArgumentException and so yields
        // 400, while KeyNotFoundException yields 500. Exception types not listed here, including
        // OperationCanceledException from an aborted request, are not caught and propagate to the
        // ASP.NET Core pipeline.
        try
        {
            return await call().ConfigureAwait(false);
        }
        catch (RedirectSessionNotFoundException)
        {
            return NotFoundError(controller, id);
        }
        catch (RedirectSessionConflictException ex)
        {
            return Error(controller, StatusCodes.Status409Conflict, "SESSION_CONFLICT", ex.Message);
        }
        catch (ArgumentException ex)
        {
            return Error(controller, StatusCodes.Status400BadRequest, "INVALID_REQUEST", ex.Message);
        }
        catch (Exception ex) when (ex is CryptographicException or InvalidOperationException or KeyNotFoundException or TimeoutException)
        {
            return Error(controller, StatusCodes.Status500InternalServerError, "SIGNING_FAILED", ex.Message);
        }
    }

    private static IActionResult NotFoundError(ControllerBase controller, string id) =>
        Error(controller, StatusCodes.Status404NotFound, "SESSION_NOT_FOUND", $"Redirect-sign session '{id}' not found, expired, or already completed.");

    /// <summary>
    /// Every error goes out as a RedirectSignErrorResponse with a stable code such as
    /// SESSION_CONFLICT and the exception's or a fixed message.
    /// </summary>
    private static ObjectResult Error(ControllerBase controller, int status, string error, string message) =>
        controller.StatusCode(status, new RedirectSignErrorResponse(error, message));
}
