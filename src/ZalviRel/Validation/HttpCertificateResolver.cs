/*
 * Finds the issuer of a certificate. It first looks in a map keyed by subject name, which is
 * filled from a caller-supplied bundle and from earlier successful downloads. If that misses, it
 * downloads each CA-Issuers URL that GetCaIssuersUrls returns for the certificate. Downloads are
 * cached per absolute URL, and response bodies are parsed as DER, as Base64 text with or without
 * armor lines, or as a PKCS#7 collection. All three maps share one lock, which is never held
 * across an await.
 */
using System.Security.Cryptography.X509Certificates;
using ZalviRel.Internal;

namespace ZalviRel.Validation;

/// <summary>
/// Layered <see cref="ICertificateResolver"/>:
/// 1. Supplied certificate bundle.
/// 2. AIA CA-Issuers HTTP fetch with an in-memory cache.
/// </summary>
public sealed class HttpCertificateResolver : ICertificateResolver, IDisposable
{
    private readonly HttpClient _httpClient;
    private readonly bool       _ownsHttpClient;

    public HttpCertificateResolver()
        : this(bundle: null, httpClient: null, timeout: null) { }

    private readonly Dictionary<string, X509Certificate2> _byThumbprint =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Keyed by subject distinguished name, compared case-insensitively. A later certificate with
    /// the same name overwrites an earlier one, and certificates whose Name is null share the
    /// empty-string key.
    /// </summary>
    private readonly Dictionary<string, X509Certificate2> _bySubject =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Keyed by AbsoluteUri and filled only after a successful parse, so failed or unparsable
    /// downloads are retried on every call.
    /// </summary>
    private readonly Dictionary<string, X509Certificate2> _urlCache =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly object _sync = new();

    public HttpCertificateResolver(
        IEnumerable<X509Certificate2>? bundle = null,
        HttpClient? httpClient = null,
        TimeSpan?        timeout = null)
    {
        if (bundle is not null)
            foreach (var c in bundle)
            {
                _byThumbprint[c.Thumbprint]               = c;
                _bySubject[c.SubjectName.Name ?? string.Empty] = c;
            }

        if (httpClient is null)
        {
            // The 15-second default applies only to a client created here; a supplied client keeps
            // its own timeout and the timeout argument is ignored.
            _httpClient           = new HttpClient { Timeout = timeout ?? TimeSpan.FromSeconds(15) };
            _ownsHttpClient       = true;
        }
        else
        {
            _httpClient     = httpClient;
            _ownsHttpClient = false;
        }

        // Accept both ASN.1 .cer and some servers' quirky MIME types for issuer downloads.
        _httpClient.DefaultRequestHeaders.Accept
            .Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/pkix-cert"));
        // These Accept entries go on the client's default headers, so with a caller-supplied
        // client they also apply to the caller's other requests.
        _httpClient.DefaultRequestHeaders.Accept
            .Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/x-x509-ca-cert"));
        _httpClient.DefaultRequestHeaders.Accept
            .Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/octet-stream"));
    }

    public async Task<X509Certificate2?> ResolveIssuerAsync(
        X509Certificate2 certificate,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(certificate);

        // Compares the raw encoded subject and issuer names byte for byte, so a root returns null
        // without any lookup.
        if (IsSelfSigned(certificate)) return null;

        // Cheap: in-memory cache keyed on the issuer's subject DN.
        var issuerDn = certificate.IssuerName.Name ?? string.Empty;
        lock (_sync)
        {
            if (_bySubject.TryGetValue(issuerDn, out var cachedIssuer)) return cachedIssuer;
        }

        // AIA fallback.
        foreach (var url in certificate.GetCaIssuersUrls())
        {
            var issuer = await FetchIssuerAsync(url, cancellationToken).ConfigureAwait(false);
            // The string == here is ordinal and case-sensitive, unlike the map lookups. A payload
            // whose first certificate is not the named issuer is rejected, and the next URL is
            // tried.
            if (issuer != null && issuer.SubjectName.Name == issuerDn)
            {
                lock (_sync)
                {
                    _byThumbprint[issuer.Thumbprint]               = issuer;
                    _bySubject[issuer.SubjectName.Name ?? string.Empty] = issuer;
                }
                return issuer;
            }
        }

        // Also reached when the certificate lists no CA-Issuers URLs.
        return null;
    }

    private async Task<X509Certificate2?> FetchIssuerAsync(Uri url, CancellationToken ct)
    {
        // The lock is released before the download, so two concurrent callers for one URL can both
        // fetch it; the last write to the cache wins.
        lock (_sync)
            if (_urlCache.TryGetValue(url.AbsoluteUri, out var cached)) return cached;

        byte[] bytes;
        try
        {
            using var response = await _httpClient.GetAsync(url, ct).ConfigureAwait(false);
            // A non-success status returns null and leaves the cache empty.
            if (!response.IsSuccessStatusCode) return null;

            bytes = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        }
        catch (HttpRequestException) { return null; }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested) { return null; } // HTTP timeout

        var cert = ParseCertificatePayload(bytes);
        if (cert == null) return null;

        lock (_sync) _urlCache[url.AbsoluteUri] = cert;
        return cert;
    }

    /// <summary>Parses AIA/cert pool payloads: raw DER, Base64 with PEM armor, or PKCS#7.</summary>
    internal static X509Certificate2? ParseCertificatePayload(byte[] bytes)
    {
        try
        {
            return new X509Certificate2(bytes);
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            // Try PEM/Base64-encoded DER or nested PKCS#7 inside the body.
            var decoded = TryDecodeTextualPayload(bytes);
            if (decoded is not null)
            {
                try
                {
                    return new X509Certificate2(decoded);
                }
                catch (System.Security.Cryptography.CryptographicException)
                {
                    // The decoded bytes may be a PKCS#7 collection rather than a single
                    // certificate.
                    var stripped = TryFirstFromPkcs7(decoded);
                    if (stripped != null) return stripped;
                }
            }

            // Last attempt: the raw body read as PKCS#7.
            return TryFirstFromPkcs7(bytes);
        }
    }

    private static byte[]? TryDecodeTextualPayload(byte[] bytes)
    {
        try
        {
            // Lines starting with "-----" are dropped and the rest are joined, so a three-line
            // BEGIN, data, END block leaves only the middle line. Binary input usually fails
            // Base64 decoding and yields null.
            var text = System.Text.Encoding.ASCII.GetString(bytes);
            var sb   = new System.Text.StringBuilder(text.Length);
            foreach (var raw in text.Split('\n'))
            {
                var line = raw.Trim().TrimEnd('\r');
                if (line.Length == 0 || line.StartsWith("-----", StringComparison.Ordinal))
                    continue;
                sb.Append(line);
            }

            if (sb.Length == 0) return null;
            return Convert.FromBase64String(sb.ToString());
        }
        catch (FormatException) { return null; }
        catch (ArgumentException) { return null; }
    }

    private static X509Certificate2? TryFirstFromPkcs7(byte[] bytes)
    {
        try
        {
            var collection = new X509Certificate2Collection();
            collection.Import(bytes);
            // Takes the first certificate in collection order, which is not necessarily the
            // issuer.
            return collection.Count > 0 ? collection[0] : null;
        }
        catch
        {
            // Any exception, not only parse errors, yields null.
            return null;
        }
    }

    private static bool IsSelfSigned(X509Certificate2 cert) =>
        cert.SubjectName.RawData.AsSpan().SequenceEqual(cert.IssuerName.RawData);

    public void Dispose()
    {
        // Only dispose the client when we own it (i.e. we created it internally).
        if (_ownsHttpClient) _httpClient.Dispose();
    }
}
