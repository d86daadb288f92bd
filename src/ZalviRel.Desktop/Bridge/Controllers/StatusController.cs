/*
 * Answers GET api/status with an anonymous JSON object showing whether the bridge is running, its
 * port, the configured allowed origins and this assembly's version. Both injected dependencies are
 * only read, once per request.
 */
using System.Reflection;
using Microsoft.AspNetCore.Mvc;

namespace ZalviRel.Desktop.Bridge.Controllers;

[ApiController]
[Route("api/status")]
public sealed class StatusController : ControllerBase
{
    private readonly IBridgeService _bridge;
    private readonly BridgeOptions _options;

    public StatusController(IBridgeService bridge, BridgeOptions options)
    {
        _bridge = bridge;
        _options = options;
    }

    [HttpGet]
    public IActionResult Get()
    {
        // Prefers the informational version, then the assembly's numeric version, and finally
        // "0.0.0" when neither is available.
        var version = typeof(StatusController).Assembly
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion
            ?? typeof(StatusController).Assembly.GetName().Version?.ToString()
            ?? "0.0.0";

        return Ok(new
        {
            running = _bridge.IsRunning,
            version,
            port = _bridge.Port,
            allowedOrigins = _options.AllowedOrigins,
        });
    }
}
