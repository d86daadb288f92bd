/*
 * Builds an OCSP request for one certificate and posts it as application/ocsp-request through one
 * HttpClient held by the instance, with a 15-second timeout. The certificate is identified by a
 * SHA-1 CertificateID made from its issuer and its own serial number. A non-success HTTP status or
 * a responder status other than Successful gives null. So does a response object that is not a
 * BasicOcspResp, or an HTTP, cancellation, IO, OCSP-parsing or argument exception; any other
 * exception propagates.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Ocsp;
using ZalviRel.Internal;

namespace ZalviRel.Revocation;

/// <summary>
/// Asks an OCSP responder about one certificate (RFC 6960 over HTTP POST) and returns the DER of
/// the BasicOCSPResponse, or null on any failure.
/// </summary>
public sealed class HttpOcspClient : IOcspClient, IDisposable
{
    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(15) };

    public async Task<byte[]?> FetchAsync(X509Certificate2 certificate, X509Certificate2 issuer, Uri url, CancellationToken cancellationToken = default)
    {
        try
        {
            // CertificateID hashes the issuer's name and public key, so the issuer argument must
            // be the certificate's real issuer for the ID to match what the responder holds.
            var id = new CertificateID(CertificateID.DigestSha1,
                BouncyCastleInterop.ToBcCertificate(issuer),
                BouncyCastleInterop.ToBcCertificate(certificate).SerialNumber);
            var generator = new OcspReqGenerator();
            generator.AddRequest(id);
            var content = new ByteArrayContent(generator.Generate().GetEncoded());
            content.Headers.ContentType = new MediaTypeHeaderValue("application/ocsp-request");

            using var response = await _httpClient.PostAsync(url, content, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;
            var ocspResponse = new OcspResp(await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false));
            if (ocspResponse.Status != OcspRespStatus.Successful) return null;
            return (ocspResponse.GetResponseObject() as BasicOcspResp)?.GetEncoded();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException
                                       or OcspException or ArgumentException)
        {
            return null;
        }
    }

    public void Dispose() => _httpClient.Dispose();
}
