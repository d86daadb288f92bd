/*
 * Builds RFC 3161 requests and sends them over HTTP for the timestamp clients. CreateRequest must
 * run first, and its own TimeStampRequest must be passed to ExchangeAsync, because the response is
 * validated against that request's nonce and imprint. Transport and parsing failures become
 * TimestampException, while cancellation by the caller's token passes through unchanged.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Tsp;
using ZalviRel.Exceptions;
using ZalviRel.Internal;

namespace ZalviRel.Timestamping;

/// <summary>
/// The RFC 3161 exchange over HTTP shared by the timestamp clients: a TimeStampReq with certReq,
/// the policy when set and a random nonce, POSTed as application/timestamp-query; the response is
/// checked against the request and the DER of its TimeStampToken returned.
/// </summary>
internal static class Rfc3161Exchange
{
    public static TimeStampRequest CreateRequest(byte[] imprint, HashAlgorithmName hashAlgorithm, string? policyOid)
    {
        ArgumentNullException.ThrowIfNull(imprint);
        var generator = new TimeStampRequestGenerator();
        // With certReq set, the TSA must put its certificate in the token, as the interface
        // promises callers; Validate checks this too.
        generator.SetCertReq(true);
        if (!string.IsNullOrEmpty(policyOid))
        {
            generator.SetReqPolicy(policyOid);
        }

        // Sign 1 reads the 8 random bytes as unsigned, so the nonce is never negative: bytes all
        // 0xFF give 2^64-1, not -1.
        var nonce = new BigInteger(1, RandomNumberGenerator.GetBytes(8));
        return generator.Generate(BouncyCastleInterop.GetDigestOid(hashAlgorithm), imprint, nonce);
    }

    public static async Task<byte[]> ExchangeAsync(
        HttpClient httpClient,
        Uri url,
        TimeStampRequest request,
        Action<HttpRequestMessage>? authorize,
        CancellationToken cancellationToken)
    {
        byte[] body;
        try
        {
            using var message = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new ByteArrayContent(request.GetEncoded()),
            };
            message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/timestamp-query");
            // Runs after the content type is set and before sending, so a client can add headers
            // such as the Kamu SM identity.
            authorize?.Invoke(message);

            using var response = await httpClient.SendAsync(message, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                throw new TimestampException(
                    $"TSA {url} answered HTTP {(int)response.StatusCode} {response.ReasonPhrase}.");
            }

            body = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            throw new TimestampException($"TSA {url} could not be reached: {ex.Message}", ex);
        }
        catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            // This filter matches only when the caller's token is not cancelled, so it catches the
            // HttpClient timeout; a real cancellation skips it and propagates.
            throw new TimestampException($"TSA {url} timed out.", ex);
        }

        try
        {
            var response = new TimeStampResponse(body);
            // Validate checks the status, the imprint, the nonce, the policy and certReq against
            // the request.
            response.Validate(request);
            // A response without a token, such as a rejection, gives null here and is reported
            // with the TSA's status string.
            return response.TimeStampToken?.GetEncoded()
                ?? throw new TimestampException($"TSA {url} granted no token: {response.GetStatusString()}");
        }
        catch (Exception ex) when (ex is TspException or TspValidationException or IOException or ArgumentException)
        {
            throw new TimestampException($"TSA {url} returned an unusable response: {ex.Message}", ex);
        }
    }
}
