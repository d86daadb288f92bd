using System.Text;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;

namespace ZalviRel.Revocation;

/// <summary>Downloads a CRL from a distribution point; accepts DER or PEM and returns DER, or null on any failure.</summary>
public sealed class HttpCrlClient : ICrlClient, IDisposable
{
    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(15) };

    public async Task<byte[]?> FetchAsync(Uri url, CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await _httpClient.GetAsync(url, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;
            var body = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);

            var text = Encoding.ASCII.GetString(body);
            if (text.Contains("-----BEGIN X509 CRL-----", StringComparison.Ordinal))
            {
                var start = text.IndexOf("-----BEGIN X509 CRL-----", StringComparison.Ordinal) + "-----BEGIN X509 CRL-----".Length;
                var end = text.IndexOf("-----END X509 CRL-----", start, StringComparison.Ordinal);
                body = Convert.FromBase64String(text[start..end]);
            }

            // Parsing rejects a body that is not a CRL before it reaches a signature.
            return CertificateList.GetInstance(Asn1Object.FromByteArray(body)).GetEncoded(Asn1Encodable.Der);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or FormatException
                                       or ArgumentException or IOException or InvalidCastException)
        {
            return null;
        }
    }

    public void Dispose() => _httpClient.Dispose();
}
