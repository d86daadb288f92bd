/*
 * Two-step hash-only signing over HashOnlySessionRegistry. Prepare validates the body, profile,
 * digest, Base64 and certificate, checks the shared session supports the profile's timestamp and
 * long-term needs, obtains the bytes to sign and tracks the new session id. Complete classifies
 * the id, reads the signer certificate, completes with the raw signature and forgets the id; if
 * completion throws, the id is forgotten and cancelled instead. Each failure maps to its own error
 * code and HTTP status.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using ZalviRel.Cades;
using ZalviRel.Server.Abstractions;
using ZalviRel.Server.AspNetCore.Models;
using ZalviRel.Server.Sessions;

namespace ZalviRel.Server.AspNetCore.Controllers;

/// <summary>
/// Hash-only signing, with the key on the caller's token:
/// <c>POST /v1/sign/hash/prepare</c> returns the bytes to sign under a session id, the caller signs
/// them (RSA PKCS#1 v1.5, e.g. through the desktop bridge's <c>/v1/tokens/sign-hash</c>), and
/// <c>POST /v1/sign/hash/complete</c> turns the raw signature into the finished CAdES/XAdES.
/// Like the other signing endpoints, both need the server's API key when one is set.
/// </summary>
[ApiController]
[Authorize]
[Route("v1/sign/hash")]
public sealed class HashSignController : ControllerBase
{
    /// <summary>
    /// Supplies the shared Session, the tracked ids and the session TTL used by both actions.
    /// </summary>
    private readonly HashOnlySessionRegistry _registry;

    public HashSignController(HashOnlySessionRegistry registry)
    {
        _registry = registry;
    }

    /// <summary>
    /// Body <see cref="HashSignPrepareRequest"/>: <c>algorithm</c> CAdES-BES, CAdES-T, CAdES-ESXLong,
    /// XAdES-B-B or XAdES-ESXLong; <c>content</c> and <c>signerCertificate</c> (DER) in Base64;
    /// optional <c>digestAlgorithm</c> SHA256 (default), SHA384 or SHA512.
    /// </summary>
    [HttpPost("prepare")]
    public async Task<IActionResult> Prepare([FromBody] HashSignPrepareRequest request)
    {
        // Only content and signerCertificate are checked here. A missing algorithm fails the
        // profile parse below.
        if (request is null || string.IsNullOrWhiteSpace(request.Content) || string.IsNullOrWhiteSpace(request.SignerCertificate))
        {
            return BadRequest(new HashSignErrorResponse(
                "INVALID_BODY",
                "JSON body must include 'algorithm', 'content' (Base64) and 'signerCertificate' (Base64 DER)."));
        }

        // The enum names and the hyphenated profile names both parse: "CAdES-T" and "CadesT" are one.
        if (!Enum.TryParse<HashSignProfile>(request.Algorithm?.Replace("-", ""), ignoreCase: true, out var profile) ||
            !Enum.IsDefined(profile) || char.IsDigit(request.Algorithm![0]))
        {
            return BadRequest(new HashSignErrorResponse(
                "INVALID_ALGORITHM",
                $"Unknown algorithm '{request.Algorithm}'. Allowed: CAdES-BES, CAdES-T, CAdES-ESXLong, XAdES-B-B, XAdES-ESXLong."));
        }

        // Shares SignController's digest parsing and reuses its error code and message.
        if (!SignController.TryParseDigest(request.DigestAlgorithm, out var digest, out var digestError))
        {
            return BadRequest(new HashSignErrorResponse(digestError!.Error, digestError.Message));
        }

        byte[] content;
        X509Certificate2 certificate;
        try
        {
            content = Convert.FromBase64String(request.Content);
            certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(request.SignerCertificate));
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return BadRequest(new HashSignErrorResponse(
                "INVALID_CONTENT",
                "content must be valid Base64 and signerCertificate a Base64 DER certificate."));
        }

        // The limit applies to the decoded bytes, not to the Base64 text.
        if (content.Length > HashOnlyRequestLimits.MaxContentBytes)
        {
            return StatusCode(StatusCodes.Status413PayloadTooLarge, new HashSignErrorResponse(
                "INVALID_PAYLOAD_SIZE",
                $"content exceeds the {HashOnlyRequestLimits.MaxContentBytes:N0} byte limit."));
        }

        var session = _registry.Session;
        // CadesT needs a timestamp; both EsxLong profiles need a timestamp and long-term data;
        // CadesBes and XadesBb need neither. So XAdES-ESXLong requires both TimestampAvailable and
        // LongTermAvailable.
        var timestamped = profile is HashSignProfile.CadesT or HashSignProfile.CadesEsxLong or HashSignProfile.XadesEsxLong;
        var longTerm = profile is HashSignProfile.CadesEsxLong or HashSignProfile.XadesEsxLong;
        if ((timestamped && !session.TimestampAvailable) || (longTerm && !session.LongTermAvailable))
        {
            return StatusCode(StatusCodes.Status501NotImplemented, new HashSignErrorResponse(
                "PROFILE_NOT_IMPLEMENTED",
                $"{request.Algorithm} requires ZALVIREL__TSA_URI to be configured. Currently unset on this host."));
        }

        HashOnlyPrepareResult prepared;
        try
        {
            // XAdES profiles take only the long-term flag, while CAdES also takes the timestamp
            // flag. Aborting the request cancels preparation.
            prepared = profile is HashSignProfile.XadesBb or HashSignProfile.XadesEsxLong
                ? await session.PrepareXadesDataToSignAsync(content, certificate, new XadesHashOnlyOptions(digest),
                    applyLongTerm: longTerm, cancellationToken: HttpContext.RequestAborted).ConfigureAwait(false)
                : await session.PrepareDataToSignAsync(content, certificate, new CadesSignerOptions { DigestAlgorithm = digest },
                    applyTimestamp: timestamped, applyLongTerm: longTerm, cancellationToken: HttpContext.RequestAborted).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is CryptographicException or System.Xml.XmlException)
        {
            return BadRequest(new HashSignErrorResponse("PREPARE_FAILED", ex.Message));
        }

        try
        {
            // The session now exists in the shared session. If the registry refuses to track it,
            // it is forgotten and cancelled so it does not linger.
            _registry.Track(prepared.SessionId);
        }
        catch (InvalidOperationException ex)
        {
            _registry.ForgetAndCancel(prepared.SessionId);
            return StatusCode(StatusCodes.Status503ServiceUnavailable, new HashSignErrorResponse("TOO_MANY_SESSIONS", ex.Message));
        }

        // The TTL is sent in whole seconds, truncated.
        return Ok(new HashSignPrepareResponse(
            prepared.SessionId,
            Convert.ToBase64String(prepared.DataToSign),
            (int)_registry.SessionTtl.TotalSeconds));
    }

    /// <summary>
    /// Body <see cref="HashSignCompleteRequest"/>: the prepare call's <c>sessionId</c> and the raw
    /// signature over its <c>dataToSign</c>, Base64. Returns the signed CAdES (or XAdES) and the
    /// signer certificate, both Base64.
    /// </summary>
    [HttpPost("complete")]
    public async Task<IActionResult> Complete([FromBody] HashSignCompleteRequest request)
    {
        if (request is null || string.IsNullOrWhiteSpace(request.SessionId) || string.IsNullOrWhiteSpace(request.RawSignature))
        {
            return BadRequest(new HashSignErrorResponse(
                "INVALID_BODY",
                "JSON body must include 'sessionId' and 'rawSignature' (Base64)."));
        }

        byte[] rawSignature;
        try
        {
            rawSignature = Convert.FromBase64String(request.RawSignature);
        }
        catch (FormatException)
        {
            return BadRequest(new HashSignErrorResponse("INVALID_SIGNATURE", "rawSignature must be valid Base64."));
        }

        // Only NotFound and Expired stop here; every other classification goes on to completion.
        switch (_registry.TryClassify(request.SessionId))
        {
            case SessionLookup.NotFound:
                return BadRequest(new HashSignErrorResponse(
                    "SESSION_NOT_FOUND", $"Hash-only session '{request.SessionId}' is unknown or already completed."));
            case SessionLookup.Expired:
                return BadRequest(new HashSignErrorResponse(
                    "SESSION_EXPIRED", $"Hash-only session '{request.SessionId}' has expired; prepare again."));
        }

        // Read before completion runs. It is null when Session is not a HashOnlySignSession, and
        // the response then carries an empty certificate string.
        var certificate = (_registry.Session as HashOnlySignSession)?.GetSignerCertificate(request.SessionId);
        try
        {
            var signed = await _registry.Session
                .CompleteFromRawSignatureAsync(request.SessionId, rawSignature, HttpContext.RequestAborted)
                .ConfigureAwait(false);
            // On success the id is dropped from the registry's tracking.
            _registry.Forget(request.SessionId);
            return Ok(new HashSignCompleteResponse(
                Convert.ToBase64String(signed),
                certificate is null ? "" : Convert.ToBase64String(certificate.RawData)));
        }
        catch (Exception ex)
        {
            // Any exception, cancellation included, ends the session, so the caller must call
            // prepare again.
            _registry.ForgetAndCancel(request.SessionId);
            return StatusCode(StatusCodes.Status500InternalServerError, new HashSignErrorResponse("SIGNING_FAILED", ex.Message));
        }
    }
}
