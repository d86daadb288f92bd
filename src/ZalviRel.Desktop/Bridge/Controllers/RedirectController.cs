using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using ZalviRel.Desktop.Bridge.Redirect;

namespace ZalviRel.Desktop.Bridge.Controllers;

/// <summary>
/// ZalviRel Desktop Bridge — Redirect session halkası.
/// <c>POST /v1/redirect/sign</c> yerel sertifika penceresini tetikler ve kullanıcının
/// PIN'ini Desktop içinden alır.
///
/// PIN bu controller'dan geçmez — istek gövdesinde yalnız <c>sessionId</c> ve
/// opsiyonel <c>serverBaseUrl</c> vardır.
/// </summary>
[ApiController]
[Route("v1/redirect")]
public sealed class RedirectController : ControllerBase
{
    private readonly IRedirectSignService _service;

    public RedirectController(IRedirectSignService service)
    {
        _service = service;
    }

    [HttpPost("sign")]
    public async Task<IActionResult> Sign([FromBody] SignRequest? request, CancellationToken ct)
    {
        if (request is null || string.IsNullOrWhiteSpace(request.SessionId))
        {
            return BadRequest(new { error = "INVALID_BODY", message = "sessionId gerekli." });
        }

        // Failures come back as a result, not as exceptions. The request's cancellation token is
        // passed along, so a dropped client connection can end the wait for the PIN.
        var result = await _service.RunFromLocalhostAsync(request.SessionId, request.ServerBaseUrl, ct)
            .ConfigureAwait(false);

        if (result.Success)
        {
            return Ok(new { status = result.Status, successRedirectUrl = result.SuccessRedirectUrl });
        }

        // A user cancel maps to 200 on purpose: the caller gets a normal reply with the error
        // field set, not an HTTP failure. Any error code not listed here becomes 500, so each new
        // service error code needs an entry.
        var statusCode = MapStatus(result.Error);
        return StatusCode(statusCode, new { status = result.Status, error = result.Error, message = result.Message });
    }

    private static int MapStatus(string? error) => error switch
    {
        "user_cancelled" => StatusCodes.Status200OK,
        "BUSY" => StatusCodes.Status409Conflict,
        "SESSION_NOT_SIGNABLE" => StatusCodes.Status409Conflict,
        "NO_TOKEN" => StatusCodes.Status422UnprocessableEntity,
        "UI_NOT_READY" => StatusCodes.Status503ServiceUnavailable,
        "SESSION_INFO_FAILED" => StatusCodes.Status502BadGateway,
        "INVALID_SESSION_ID" => StatusCodes.Status400BadRequest,
        "SERVER_URL_REQUIRED" => StatusCodes.Status400BadRequest,
        "SERVER_URL_MALFORMED" => StatusCodes.Status400BadRequest,
        "SERVER_URL_NOT_HTTPS" => StatusCodes.Status400BadRequest,
        "SERVER_URL_HAS_USERINFO" => StatusCodes.Status400BadRequest,
        // Port geçerli aralığın dışında.
        "SERVER_URL_BAD_PORT" => StatusCodes.Status400BadRequest,
        "SERVER_HOST_NOT_ALLOWED" => StatusCodes.Status400BadRequest,
        "UNSUPPORTED_OS" => StatusCodes.Status501NotImplemented,
        _ => StatusCodes.Status500InternalServerError,
    };

    /// <summary>
    /// Redirect-session imza isteği gövdesi. PIN / sertifika / hash alanı bilerek yok —
    /// PIN ve sertifika imza anında Desktop penceresinden alınır.
    /// <c>ServerBaseUrl</c> opsiyoneldir.
    /// </summary>
    public sealed record SignRequest(string SessionId, string? ServerBaseUrl);
}
