using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using ZalviRel.Server.AspNetCore.Certificates;

namespace ZalviRel.Server.AspNetCore.Controllers;

/// <summary>
/// Lists the server's signing certificates, so callers can pick a <c>certificateAlias</c> for
/// <c>POST /v1/sign/*</c>.
/// </summary>
[ApiController]
[AllowAnonymous]
[Route("v1/certs")]
public sealed class CertsController : ControllerBase
{
    private readonly IServerCertificateRegistry _certs;

    public CertsController(IServerCertificateRegistry registry)
    {
        _certs = registry;
    }

    /// <summary>Alias, subject, issuer, serial, thumbprint, validity and the default/demo flags of each certificate.</summary>
    [HttpGet("list")]
    public IReadOnlyList<ServerCertificateInfo> List() => _certs.ListAvailable();
}
