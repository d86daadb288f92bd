using System;
using System.Linq;
using Microsoft.AspNetCore.Mvc;

namespace ZalviRel.Desktop.Bridge.Controllers;

/// <summary>
/// Diagnostic endpoint that lets a caller confirm that the bridge is up, see the
/// Origin/Referer it just sent, and check whether that origin is in the allow-list.
/// </summary>
[ApiController]
[Route("api/whoami")]
public sealed class WhoAmIController(BridgeOptions options) : ControllerBase
{
    [HttpGet]
    public IActionResult Get()
    {
        // Multiple header values join with commas, so they never match a single entry.
        var origin = Request.Headers.Origin.ToString();
        var referer = Request.Headers.Referer.ToString();
        // An absent Origin header stringifies to empty, which is never allowed; matching is exact
        // apart from case, so trailing slashes or ports must agree.
        var allowed = !string.IsNullOrEmpty(origin)
            && options.AllowedOrigins.Any(o => string.Equals(o, origin, StringComparison.OrdinalIgnoreCase));
        return Ok(new { origin, referer, allowedOrigin = allowed });
    }
}
