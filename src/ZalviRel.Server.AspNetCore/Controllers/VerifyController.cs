/*
 * Verifies signatures sent either as Base64 JSON or as a multipart upload. Both entry points first
 * reduce the request to byte arrays, then share one dispatcher. The dispatcher picks a format from
 * the optional format name, or else from the first byte of the data. CAdES and XAdES use a
 * verifier created per call, and its result is mapped to a response. PAdES goes to a service
 * looked up in the request's service provider, and a 501 is returned when that service is not
 * registered.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ZalviRel.Cades;
using ZalviRel.Server.AspNetCore.Abstractions;
using ZalviRel.Server.AspNetCore.Models;
using ZalviRel.Validation;
using ZalviRel.Xades;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace ZalviRel.Server.AspNetCore.Controllers
{
    /// <summary>
    /// Exposes the verify endpoints:
    ///   POST /v1/verify           (JSON body with Base64 content)
    ///   POST /v1/verify/upload    (multipart/form-data with raw file)
    ///
    /// Both endpoints auto-detect the signature format by default (CMS DER, XML or PDF) and can
    /// be overridden via the `expectedFormat` field. CAdES and XAdES checks are delegated to the
    /// format verifier; PAdES is handled by an optionally registered verification service.
    /// </summary>
    /// <remarks>
    /// No authentication is performed.
    /// </remarks>
    [ApiController]
    [AllowAnonymous]
    [Route("v1/verify")]
    public sealed class VerifyController : ControllerBase
    {
        /// <summary>
        /// Verify a signature from a JSON envelope:
        /// <code>{ "content": "&lt;Base64&gt;", "detachedSignature": "&lt;Base64&gt;" (optional), "expectedFormat": "auto|cades|xades|pades" (optional) }</code>
        /// To avoid manual Base64 work when a file is available, use
        /// <c>POST /v1/verify/upload</c> multipart/form-data instead.
        /// </summary>
        [HttpPost("")]
        [Consumes("application/json")]
        public IActionResult VerifyJson([FromBody] VerifyJsonRequest request)
        {
            // A missing body and whitespace-only content are rejected before any decoding, so
            // later steps can assume a string to decode.
            if (request == null || string.IsNullOrWhiteSpace(request.Content))
            {
                return BadRequest(new VerifyErrorResponse("INVALID_BODY", "JSON body must include a non-empty 'content' field (Base64)."));
            }

            byte[] content;
            // An invalid Base64 string throws FormatException, which is turned into a 400 rather
            // than a server error.
            try { content = System.Convert.FromBase64String(request.Content); }
            catch (System.FormatException) { return BadRequest(new VerifyErrorResponse("INVALID_CONTENT", "content must be valid Base64.")); }

            // The limit applies to the decoded byte count, so the Base64 text has already been
            // fully decoded in memory when this runs.
            if (content.Length > VerifyRequestLimits.MaxContentBytes)
            {
                return StatusCode(StatusCodes.Status413PayloadTooLarge, new VerifyErrorResponse("INVALID_PAYLOAD_SIZE", $"content exceeds the {VerifyRequestLimits.MaxContentBytes:N0} byte limit."));
            }

            byte[]? detached = null;
            // A whitespace or absent detached value is treated as no detached signature, which
            // leads to the single-argument CAdES path.
            if (!string.IsNullOrWhiteSpace(request.DetachedSignature))
            {
                try { detached = System.Convert.FromBase64String(request.DetachedSignature); }
                catch (System.FormatException) { return BadRequest(new VerifyErrorResponse("INVALID_DETACHED_SIGNATURE", "detachedSignature must be valid Base64.")); }
            }

            return VerifyDispatch(content, detached, request.ExpectedFormat);
        }

        /// <summary>
        /// Verify a signature from a multipart/form-data upload. Uses the integrator-provided
        /// <paramref name="file"/> as the signature container (DER/XML/PDF), and optionally
        /// <paramref name="detached"/> when the payload is supplied out-of-band (CAdES detached).
        /// </summary>
        [HttpPost("upload")]
        [Consumes("multipart/form-data")]
        [RequestSizeLimit(62914560L)]
        public async Task<IActionResult> VerifyUpload(IFormFile file, IFormFile? detached = null, [FromForm] string? expectedFormat = null)
        {
            // A zero-length part is handled the same as a missing one.
            if (file == null || file.Length == 0)
            {
                return BadRequest(new VerifyErrorResponse("INVALID_FILE", "Multipart 'file' field is required and must be non-empty."));
            }

            // This compares the declared part length before copying, so an oversize file is
            // rejected without being buffered here.
            if (file.Length > VerifyRequestLimits.MaxContentBytes)
            {
                return StatusCode(StatusCodes.Status413PayloadTooLarge, new VerifyErrorResponse("INVALID_PAYLOAD_SIZE", $"Uploaded file exceeds the {VerifyRequestLimits.MaxContentBytes:N0} byte limit."));
            }

            byte[] content;
            // The copy is tied to RequestAborted, so a client disconnect cancels it instead of
            // finishing the read.
            await using (var ms = new MemoryStream())
            {
                await file.CopyToAsync(ms, HttpContext.RequestAborted).ConfigureAwait(false);
                content = ms.ToArray();
            }

            byte[]? detachedBytes = null;
            // An empty detached part is ignored, the same way the JSON path ignores whitespace.
            if (detached != null && detached.Length > 0)
            {
                await using (var msDetached = new MemoryStream())
                {
                    await detached.CopyToAsync(msDetached, HttpContext.RequestAborted).ConfigureAwait(false);
                    detachedBytes = msDetached.ToArray();
                }
            }

            return VerifyDispatch(content, detachedBytes, expectedFormat);
        }

        // ---------------------------------------------------------------------
        // Internal dispatch + format handlers
        // ---------------------------------------------------------------------
        private IActionResult VerifyDispatch(byte[] content, byte[]? detachedContent, string? expectedFormat)
        {
            // An explicit format name always wins over byte sniffing; an Unknown result becomes a
            // 400 telling the caller to name the format.
            var detected = DetectFormat(content, detachedContent, expectedFormat);
            return detected switch
            {
                DetectedFormat.Cades => Ok(VerifyCades(content, detachedContent)),
                DetectedFormat.Xades => Ok(VerifyXades(content)),
                DetectedFormat.Pades => VerifyPades(content),
                _ => BadRequest(new VerifyErrorResponse("FORMAT_NOT_DETECTED", "Could not auto-detect signature format. Provide 'expectedFormat' = 'CAdES' | 'XAdES' | 'PAdES'.")),
            };
        }

        private IActionResult VerifyPades(byte[] pdf)
        {
            // This is resolved per request rather than injected, so hosts without PAdES still
            // build this controller and simply answer 501.
            var pades = HttpContext.RequestServices.GetService<IPadesVerificationService>();
            if (pades == null)
            {
                return StatusCode(StatusCodes.Status501NotImplemented, new VerifyErrorResponse(
                    "FORMAT_NOT_IMPLEMENTED",
                    "This host was built without PAdES support. " +
                    "Register ZalviRel.Server.AspNetCore.Pades (services.AddZalviRelPadesVerification()) " +
                    "to verify signed PDFs."));
            }

            var response = pades.Verify(pdf);
            // This is a 400 only when the service found nothing at all. A Malformed result that
            // still lists signers is returned as 200 with its details.
            if (response.Status == "Malformed" && response.Signers.Count == 0)
            {
                return BadRequest(new VerifyErrorResponse("INVALID_PDF", response.ErrorMessage ?? "The uploaded file is not a signed PDF."));
            }

            return Ok(response);
        }

        private static DetectedFormat DetectFormat(byte[] content, byte[]? detached, string? expected)
        {
            // The name is trimmed and upper-cased, so " pdf " maps to Pades. An unrecognised name
            // returns Unknown without falling back to byte sniffing.
            if (!string.IsNullOrWhiteSpace(expected))
            {
                var format = expected.Trim().ToUpperInvariant();
                return format switch
                {
                    "CADES" or "PKCS7" or "CMS" => DetectedFormat.Cades,
                    "XADES" or "XML" => DetectedFormat.Xades,
                    "PADES" or "PDF" => DetectedFormat.Pades,
                    _ => DetectedFormat.Unknown,
                };
            }

            // A detached CAdES signature starts with 0x30 (SEQUENCE). The length is checked first
            // so that an empty signature does not fail on index access.
            if (detached != null && detached.Length > 0 && detached[0] == 0x30)
            {
                // If the detached bytes start with 0x30, the content's own first byte is never
                // inspected, so even a PDF-looking payload is routed to CAdES.
                return DetectedFormat.Cades;
            }

            // This guards the content[0] access below.
            if (content.Length == 0)
            {
                return DetectedFormat.Unknown;
            }

            // CAdES / CMS DER always begins with 0x30 (SEQUENCE). XAdES is XML and begins with "<" (0x3C).
            // PDF files begin with "%" (0x25) of the "%PDF-" magic.
            return content[0] switch
            {
                0x30 => DetectedFormat.Cades,
                0x25 => DetectedFormat.Pades, // "%PDF-1.x"
                0x3C or 0xEF => DetectedFormat.Xades, // '<' or UTF-8 BOM
                _ => DetectedFormat.Unknown,
            };
        }

        private static VerifyResponse VerifyCades(byte[] content, byte[]? detached)
        {
            // A new verifier per call means no verifier state is shared between requests.
            var verifier = new CadesVerifier();
            // With detached bytes present, the two-argument overload receives the detached bytes
            // first and the content second.
            var result = detached == null ? verifier.Verify(content) : verifier.Verify(detached, content);
            return MapToResponse(result, "CAdES");
        }

        private static VerifyResponse VerifyXades(byte[] xmlContent)
        {
            var verifier = new XadesVerifier();
            var result = verifier.Verify(xmlContent);
            return MapToResponse(result, "XAdES");
        }

        private static VerifyResponse MapToResponse(SignatureValidationResult result, string format)
        {
            // Passes no PDF details, so Pdf stays null for CAdES and XAdES responses.
            var signers = result.Signers.Select(s => MapSigner(s)).ToList();
            // The status enum is sent as its name via ToString, which matches the string
            // comparison against "Malformed" used for PAdES results.
            return new VerifyResponse(
                result.IsValid,
                format,
                result.Status.ToString(),
                signers,
                result.ErrorMessage);
        }

        /// <summary>
        /// Certificate dates are converted to UTC and tagged with a zero offset. For example, a
        /// local 10:00 at +02:00 becomes 08:00+00:00. A null digest name becomes an empty string.
        /// An absent timestamp or absent long-term data stays null rather than becoming an empty
        /// object.
        /// </summary>
        internal static VerifySignerInfo MapSigner(SignerValidationInfo s, VerifyPdfSignatureInfo? pdf = null) =>
            new(
                SubjectName: s.SignerCertificate.Subject,
                IssuerName: s.SignerCertificate.Issuer,
                SerialNumber: s.SignerCertificate.SerialNumber,
                Thumbprint: s.SignerCertificate.Thumbprint,
                DigestAlgorithm: s.DigestAlgorithm.Name ?? "",
                NotBefore: new System.DateTimeOffset(s.SignerCertificate.NotBefore.ToUniversalTime(), System.TimeSpan.Zero),
                NotAfter: new System.DateTimeOffset(s.SignerCertificate.NotAfter.ToUniversalTime(), System.TimeSpan.Zero),
                SignatureValid: s.SignatureValid,
                MessageDigestValid: s.MessageDigestValid,
                SigningCertificateReferenceValid: s.SigningCertificateReferenceValid,
                SigningTime: s.SigningTime,
                Timestamp: s.Timestamp == null ? null : new VerifyTimestampInfo(
                    s.Timestamp.GenTime,
                    s.Timestamp.TsaCertificate?.Subject,
                    s.Timestamp.MessageImprintValid,
                    s.Timestamp.TsaSignatureValid),
                CertificateBase64Der: System.Convert.ToBase64String(s.SignerCertificate.RawData),
                LongTerm: s.LongTermData == null ? null : new VerifySignerLongTermInfo(
                    EmbeddedCertificateCount: s.LongTermData.EmbeddedCertificates.Count,
                    EmbeddedCrlCount: s.LongTermData.EmbeddedCrlCount,
                    EmbeddedOcspResponseCount: s.LongTermData.EmbeddedOcspResponseCount,
                    RevocationStatus: s.LongTermData.SignerRevocationStatus.ToString()),
                Pdf: pdf);

        /// <summary>Discrete content-type indicator used by the dispatcher.</summary>
        private enum DetectedFormat
        {
            /// <summary>
            /// Unknown is the first member and so the enum's default value. It covers both
            /// unrecognised names and unrecognised leading bytes.
            /// </summary>
            Unknown,
            Cades,
            Xades,
            Pades,
        }
    }
}
