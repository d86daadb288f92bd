/*
 * Serves a local HTTP API under v1/tokens for PKCS#11 USB tokens. It lists the installed drivers
 * and their slots, reads certificates after a PIN login, and makes CAdES, XAdES or plain
 * signatures over data the caller sends. Each action first checks its body and accepts only a
 * driver path that Pkcs11Probe reports as installed. It then does all token work inside one
 * BridgePkcs11.WithModule callback: it finds the slot, opens the token with the PIN and picks a
 * certificate by its hex id. Errors are returned as TokenErrorResponse bodies, and no state is
 * kept between requests.
 */
using Microsoft.AspNetCore.Mvc;
using ZalviRel.Abstractions;
using ZalviRel.Cades;
using ZalviRel.Exceptions;
using ZalviRel.Pkcs11;
using ZalviRel.Xades;

namespace ZalviRel.Desktop.Bridge.Controllers;

/// <summary>
/// USB token (PKCS#11 / e-imza) yönetimi.
/// Endpoint'ler yerel bridge üzerinden çağrılır.
/// </summary>
[ApiController]
[Route("v1/tokens")]
public sealed class TokensController : ControllerBase
{
    /// <summary>
    /// Builds one entry for each driver that Pkcs11Probe finds. A driver that throws still gets an
    /// entry, with loaded=false and a reason, so the other drivers are still reported.
    /// </summary>
    [HttpGet]
    public IActionResult List()
    {
        var drivers = Pkcs11Probe.FindInstalled();
        var driverResults = new List<object>(drivers.Count);
        var anyToken = false;

        foreach (var driver in drivers)
        {
            try
            {
                // WithModule returns whatever the callback returns. Exceptions from loading the
                // module or enumerating slots reach the catch blocks below.
                var entry = BridgePkcs11.WithModule<object>(driver.Path, module =>
                {
                    var slots = module.EnumerateSlots(false);
                    var withToken = slots.Where(s => s.Token is not null).ToList();
                    // Set only inside the callback, so a driver that throws never sets it. If
                    // every driver fails, the final hint is the "no token inserted" message.
                    anyToken = anyToken || withToken.Count > 0;
                    // Only slots that hold a token are listed. emptyReason is worked out from both
                    // the slot count and the token count.
                    return new
                    {
                        driver = driver.Name,
                        driverPath = driver.Path,
                        loaded = true,
                        hasSlots = slots.Count > 0,
                        emptyReason = DescribeEmptyReason(slots.Count, withToken.Count),
                        slots = withToken.Select(s => new
                        {
                            slotId = s.SlotId,
                            slotDescription = s.SlotDescription,
                            tokenLabel = s.Token!.Label,
                            tokenManufacturer = s.Token.ManufacturerId,
                            tokenModel = s.Token.Model,
                            tokenSerialNumber = s.Token.SerialNumber,
                        }).ToList(),
                    };
                });
                driverResults.Add(entry);
            }
            catch (TokenAccessException tae)
            {
                // An architecture mismatch gets a fixed hint pointing to the 32-bit build. Any
                // other TokenAccessException passes on its own message.
                driverResults.Add(new
                {
                    driver = driver.Name,
                    driverPath = driver.Path,
                    loaded = false,
                    hasSlots = false,
                    isArchitectureMismatch = tae.IsArchitectureMismatch,
                    emptyReason = tae.IsArchitectureMismatch
                        ? "Bu sürücü mevcut süreç mimarisiyle uyumsuz. ZalviRel'ın x86 (32-bit) sürümünü kullanın."
                        : tae.Message,
                    slots = Array.Empty<object>(),
                });
            }
            catch (Exception ex)
            {
                // Any other failure is reported the same way, with isArchitectureMismatch fixed to
                // false.
                driverResults.Add(new
                {
                    driver = driver.Name,
                    driverPath = driver.Path,
                    loaded = false,
                    hasSlots = false,
                    isArchitectureMismatch = false,
                    emptyReason = ex.Message,
                    slots = Array.Empty<object>(),
                });
            }
        }

        var discoveredCount = drivers.Count;
        // Zero drivers gives the "no driver found" hint. Drivers with at least one token give
        // null. Drivers with no token anywhere give the "insert the token" hint.
        var emptyMessage = discoveredCount == 0
            ? "Bilinen konumlarda PKCS#11 sürücüsü bulunamadı. e-imza sürücünüz (AKİS vb.) kurulu mu?"
            : (anyToken ? null : "Sürücü bulundu ancak takılı token yok. USB token'ı takın ve kart okuyucunun bağlı olduğundan emin olun.");

        return Ok(new
        {
            driverCount = discoveredCount,
            anyTokenPresent = anyToken,
            emptyHint = emptyMessage,
            drivers = driverResults,
        });
    }

    /// <summary>
    /// Examples: (2 slots, 1 token) gives null; (0, 0) gives the no-reader text; (2, 0) gives the
    /// reader-found-but-no-card text.
    /// </summary>
    private static string? DescribeEmptyReason(int slotCount, int tokenCount)
    {
        if (tokenCount > 0) return null;
        if (slotCount == 0) return "Bu sürücü için kart okuyucu/token bulunamadı. USB token takılı mı?";
        return "Okuyucu bulundu ancak kart takılı değil.";
    }

    /// <summary>
    /// SlotId is a value type, so the body checks below cannot catch it being left out.
    /// </summary>
    public sealed record CertificatesRequest(string DriverPath, ulong SlotId, string Pin);

    [HttpPost("certificates")]
    public IActionResult Certificates([FromBody] CertificatesRequest request)
    {
        if (request is null || string.IsNullOrWhiteSpace(request.DriverPath) || string.IsNullOrWhiteSpace(request.Pin))
            return BadRequest(new TokenErrorResponse("INVALID_BODY", "driverPath, slotId ve pin alanları gerekli."));

        // Restricts the library that will be loaded to paths from the current probe result.
        if (!IsInstalledDriver(request.DriverPath))
            return BadRequest(new TokenErrorResponse("UNKNOWN_DRIVER", "driverPath kurulu PKCS#11 sürücülerinden biri olmalı."));

        try
        {
            return BridgePkcs11.WithModule<IActionResult>(request.DriverPath, module =>
            {
                // A missing slot is returned as 404 from inside the callback, before the PIN is
                // used.
                var slot = module.EnumerateSlots(true).FirstOrDefault(s => s.SlotId == request.SlotId);
                if (slot is null)
                    return NotFound(new TokenErrorResponse("SLOT_NOT_FOUND", $"slotId={request.SlotId} bulunamadı veya token takılı değil."));

                // The token is disposed when the callback returns. The ToList below reads every
                // certificate while the token is still open.
                using var token = module.OpenToken(slot, request.Pin);
                // ckaId is uppercase hex from Convert.ToHexString, and Sign and SignHash match
                // against it. Validity dates are sent as UTC.
                var certs = token.GetCertificates().Select(c => new
                {
                    ckaId = Convert.ToHexString(c.PkcsId),
                    label = c.Label,
                    hasPrivateKey = c.HasPrivateKey,
                    subject = c.Certificate.Subject,
                    issuer = c.Certificate.Issuer,
                    serialNumber = c.Certificate.SerialNumber,
                    thumbprint = c.Certificate.Thumbprint,
                    notBefore = c.Certificate.NotBefore.ToUniversalTime(),
                    notAfter = c.Certificate.NotAfter.ToUniversalTime(),
                    certificateBase64 = Convert.ToBase64String(c.Certificate.RawData),
                }).ToList();

                return Ok(new { count = certs.Count, certificates = certs });
            });
        }
        catch (Exception ex) when (IsPinError(ex))
        {
            // Any exception that IsPinError accepts is answered here, whatever its type.
            return Unauthorized(new TokenErrorResponse("PIN_INVALID", "PIN doğrulanamadı. Token'ı kilitlemeden önce dikkatli ol — yanlış PIN sayısı sınırlı."));
        }
        catch (Exception ex)
        {
            return StatusCode(500, new TokenErrorResponse("TOKEN_ERROR", ex.Message));
        }
    }

    /// <summary>
    /// When left out, Algorithm falls back to CAdES-BES and Detached to true. XadesVariant and
    /// DocumentUri are only read on the XAdES path.
    /// </summary>
    public sealed record TokenSignRequest(
        string DriverPath,
        ulong SlotId,
        string Pin,
        string CkaId,
        string ContentBase64,
        string Algorithm = "CAdES-BES",
        bool Detached = true,
        string? XadesVariant = null,
        string? DocumentUri = null);

    [HttpPost("sign")]
    public IActionResult Sign([FromBody] TokenSignRequest request)
    {
        if (request is null || string.IsNullOrWhiteSpace(request.DriverPath) || string.IsNullOrWhiteSpace(request.Pin) ||
            string.IsNullOrWhiteSpace(request.CkaId) || string.IsNullOrWhiteSpace(request.ContentBase64))
            return BadRequest(new TokenErrorResponse("INVALID_BODY", "driverPath, slotId, pin, ckaId ve content gerekli."));

        if (!IsInstalledDriver(request.DriverPath))
            return BadRequest(new TokenErrorResponse("UNKNOWN_DRIVER", "driverPath kurulu PKCS#11 sürücülerinden biri olmalı."));

        byte[] content;
        // Content is decoded before the module is loaded, so bad Base64 fails without touching the
        // token or spending a PIN try.
        try { content = Convert.FromBase64String(request.ContentBase64); }
        catch (FormatException) { return BadRequest(new TokenErrorResponse("INVALID_CONTENT", "content geçerli Base64 olmalı.")); }

        try
        {
            return BridgePkcs11.WithModule<IActionResult>(request.DriverPath, module =>
            {
                // Here a missing slot throws and ends as a 500 SIGNING_FAILED, not the 404 that
                // Certificates returns.
                var slot = module.EnumerateSlots(true).FirstOrDefault(s => s.SlotId == request.SlotId)
                    ?? throw new InvalidOperationException($"slotId={request.SlotId} bulunamadı veya token takılı değil.");

                using var token = module.OpenToken(slot, request.Pin);
                // The id is compared without regard to case, so "0a1b" matches a certificate whose
                // PkcsId gives "0A1B".
                var cert = token.GetCertificates().FirstOrDefault(c => string.Equals(Convert.ToHexString(c.PkcsId), request.CkaId, StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidOperationException($"ckaId={request.CkaId} sertifikası token'da bulunamadı.");

                var signer = token.CreateSigner(cert);

                byte[] cms;
                string cmsType;
                string variant;

                var algo = request.Algorithm.Trim().ToUpperInvariant();
                // After trimming and uppercasing, only "XADES-B-B" and "XADES" pick XAdES. Every
                // other value, including unknown ones, signs as CAdES-BES.
                var isXades = algo is "XADES-B-B" or "XADES";

                if (isXades)
                {
                    var xadesVariant = ParseXadesVariant(request.XadesVariant);
                    // This check runs after the token has been opened with the PIN, and the result
                    // is returned from inside the callback as 400.
                    if (xadesVariant == XadesVariant.Detached && string.IsNullOrWhiteSpace(request.DocumentUri))
                        return BadRequest(new TokenErrorResponse("MISSING_DOCUMENT_URI", "Detached XAdES için documentUri zorunlu."));

                    var xadesSigner = new XadesSigner();
                    // The Enveloped variant, which is also the fallback for blank or unknown
                    // input, uses the plain Sign method. The XML result is stored in cms too.
                    cms = xadesVariant switch
                    {
                        XadesVariant.Enveloping => xadesSigner.SignEnveloping(content, signer),
                        XadesVariant.Detached => xadesSigner.SignDetached(content, request.DocumentUri!, signer),
                        _ => xadesSigner.Sign(content, signer),
                    };
                    cmsType = "XAdES";
                    variant = xadesVariant.ToString();
                }
                else
                {
                    // The Detached flag from the request is only honoured on this CAdES path.
                    var cadesSigner = new CadesSigner(new CadesSignerOptions { Detached = request.Detached });
                    cms = cadesSigner.Sign(content, signer);
                    cmsType = "CAdES-BES";
                    variant = request.Detached ? "Detached" : "Attached";
                }

                return Ok(new
                {
                    signatureBase64 = Convert.ToBase64String(cms),
                    cmsType = cmsType,
                    variant = variant,
                    signerSubject = cert.Certificate.Subject,
                    thumbprint = cert.Certificate.Thumbprint,
                });
            });
        }
        catch (Exception ex) when (IsPinError(ex))
        {
            return Unauthorized(new TokenErrorResponse("PIN_INVALID", "PIN doğrulanamadı."));
        }
        catch (Exception ex)
        {
            return StatusCode(500, new TokenErrorResponse("SIGNING_FAILED", ex.Message));
        }
    }

    /// <summary>
    /// When DigestAlgorithm is left out, ParseDigest falls back to SHA-256.
    /// </summary>
    public sealed record TokenSignHashRequest(
        string DriverPath,
        ulong SlotId,
        string Pin,
        string CkaId,
        string DataToSignBase64,
        string? DigestAlgorithm = null);

    [HttpPost("sign-hash")]
    public IActionResult SignHash([FromBody] TokenSignHashRequest request)
    {
        if (request is null || string.IsNullOrWhiteSpace(request.DriverPath) || string.IsNullOrWhiteSpace(request.Pin) ||
            string.IsNullOrWhiteSpace(request.CkaId) || string.IsNullOrWhiteSpace(request.DataToSignBase64))
            return BadRequest(new TokenErrorResponse("INVALID_BODY", "driverPath, slotId, pin, ckaId ve dataToSign gerekli."));

        if (!IsInstalledDriver(request.DriverPath))
            return BadRequest(new TokenErrorResponse("UNKNOWN_DRIVER", "driverPath kurulu PKCS#11 sürücülerinden biri olmalı."));

        byte[] dataToSign;
        try { dataToSign = Convert.FromBase64String(request.DataToSignBase64); }
        catch (FormatException) { return BadRequest(new TokenErrorResponse("INVALID_DATA_TO_SIGN", "dataToSign geçerli Base64 olmalı.")); }

        // Parsed before the module loads. An unrecognised name does not fail and becomes SHA-256.
        var digest = ParseDigest(request.DigestAlgorithm);

        try
        {
            return BridgePkcs11.WithModule<IActionResult>(request.DriverPath, module =>
            {
                var slot = module.EnumerateSlots(true).FirstOrDefault(s => s.SlotId == request.SlotId)
                    ?? throw new InvalidOperationException($"slotId={request.SlotId} bulunamadı veya token takılı değil.");

                using var token = module.OpenToken(slot, request.Pin);
                var cert = token.GetCertificates().FirstOrDefault(c => string.Equals(Convert.ToHexString(c.PkcsId), request.CkaId, StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidOperationException($"ckaId={request.CkaId} sertifikası token'da bulunamadı.");

                var signer = token.CreateSigner(cert);
                // Passes the decoded bytes and the chosen digest to the token signer. The response
                // also carries the signing certificate's DER bytes.
                var signature = signer.Sign(dataToSign, digest);

                return Ok(new
                {
                    signatureBase64 = Convert.ToBase64String(signature),
                    certificateBase64 = Convert.ToBase64String(cert.Certificate.RawData),
                    digestAlgorithm = digest.Name,
                    signerSubject = cert.Certificate.Subject,
                    thumbprint = cert.Certificate.Thumbprint,
                });
            });
        }
        catch (Exception ex) when (IsPinError(ex))
        {
            return Unauthorized(new TokenErrorResponse("PIN_INVALID", "PIN doğrulanamadı."));
        }
        catch (Exception ex)
        {
            return StatusCode(500, new TokenErrorResponse("SIGNING_FAILED", ex.Message));
        }
    }

    /// <summary>
    /// Examples: null gives SHA256; " sha-384 " gives SHA384; "MD5" gives SHA256.
    /// </summary>
    private static System.Security.Cryptography.HashAlgorithmName ParseDigest(string? value) => (value ?? "SHA256").Trim().ToUpperInvariant() switch
    {
        "SHA384" or "SHA-384" => System.Security.Cryptography.HashAlgorithmName.SHA384,
        "SHA512" or "SHA-512" => System.Security.Cryptography.HashAlgorithmName.SHA512,
        _ => System.Security.Cryptography.HashAlgorithmName.SHA256,
    };

    /// <summary>
    /// Probes the installed drivers again on every call and compares paths without regard to case.
    /// </summary>
    private static bool IsInstalledDriver(string driverPath) =>
        Pkcs11Probe.FindInstalled().Any(d => string.Equals(d.Path, driverPath, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Matching is by message text only and ignores the exception type. Any exception whose
    /// lowercased message contains "pin" not inside a longer word (CKR_PIN_INCORRECT counts) or one
    /// of the other words is answered as PIN_INVALID with status 401.
    /// </summary>
    private static bool IsPinError(Exception ex)
    {
        // PKCS#11 hataları ve yerel PIN uyumsuzlukları genellikle mesajla belli olur.
        var message = (ex.Message ?? string.Empty).ToLowerInvariant();
        // The lookarounds reject letters only. "wrong pin" and "ckr_pin_incorrect" match;
        // "spinning" does not.
        return System.Text.RegularExpressions.Regex.IsMatch(message, "(?<![a-z])pin(?![a-z])")
            || message.Contains("ckr_user_not_logged_in")
            || message.Contains("authentication");
    }

    private static XadesVariant ParseXadesVariant(string? value)
    {
        // Blank, null and unknown values all give Enveloped. Known names are trimmed and matched
        // without regard to case.
        if (string.IsNullOrWhiteSpace(value)) return XadesVariant.Enveloped;
        return value.Trim().ToUpperInvariant() switch
        {
            "ENVELOPED" => XadesVariant.Enveloped,
            "ENVELOPING" => XadesVariant.Enveloping,
            "DETACHED" => XadesVariant.Detached,
            _ => XadesVariant.Enveloped,
        };
    }

    /// <summary>
    /// Used for every error body: Error is a fixed code such as PIN_INVALID, and Message is
    /// readable text or the exception message.
    /// </summary>
    public sealed record TokenErrorResponse(string Error, string Message);
}
