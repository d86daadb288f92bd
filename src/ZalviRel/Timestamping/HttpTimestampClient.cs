/*
 * Sends RFC 3161 timestamp requests for a ready hash imprint through one HttpClient with a
 * 30-second timeout. Rfc3161Exchange builds the request with the configured policy OID and runs
 * the exchange, and Authorize is handed in to set Basic credentials on the HttpRequestMessage.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;

namespace ZalviRel.Timestamping;

/// <summary>Plain RFC 3161 client over HTTP, with optional HTTP Basic credentials and request policy.</summary>
public sealed class HttpTimestampClient : ITimestampClient, IDisposable
{
    private readonly TimestampClientOptions _options;
    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(30) };

    public HttpTimestampClient(TimestampClientOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        _options = options;
    }

    public Task<byte[]> RequestTokenAsync(byte[] imprint, HashAlgorithmName hashAlgorithm, CancellationToken cancellationToken = default)
    {
        var request = Rfc3161Exchange.CreateRequest(imprint, hashAlgorithm, _options.PolicyOid);
        return Rfc3161Exchange.ExchangeAsync(_httpClient, _options.Url, request, Authorize, cancellationToken);
    }

    private void Authorize(HttpRequestMessage message)
    {
        // Credentials are sent when either value is set, and a null one formats as empty: user "a"
        // with a null password sends Base64 of "a:".
        if (_options.Username is null && _options.Password is null)
        {
            return;
        }

        var credentials = Encoding.UTF8.GetBytes($"{_options.Username}:{_options.Password}");
        message.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(credentials));
    }

    public void Dispose() => _httpClient.Dispose();
}
