using System.Security.Cryptography.X509Certificates;
using ZalviRel.Internal;
using ZalviRel.Validation;

namespace ZalviRel.Revocation;

/// <summary>
/// Walks a <see cref="CertificateChain"/>, collecting CRLs (per-cert
/// <c>cRLDistributionPoints</c>) and OCSP responses (per-cert
/// <c>authorityInformationAccess</c> with method id <c>1.3.6.1.5.5.7.48.1</c>)
/// for every non-self-signed certificate.
/// </summary>
public sealed class HttpRevocationCollector : IRevocationCollector
{
    private readonly ICrlClient? _crlClient;
    private readonly IOcspClient? _ocspClient;

    /// <param name="crlClient">HTTP CRL fetcher; pass <see langword="null"/> to opt out of CRL fetching.</param>
    /// <param name="ocspClient">HTTPS OCSP fetcher; pass <see langword="null"/> to opt out of OCSP fetching.</param>
    /// <exception cref="ArgumentException">
    /// Thrown when both <paramref name="crlClient"/> and <paramref name="ocspClient"/> are <see langword="null"/> — a
    /// collector that fetches neither CRL nor OCSP is a programming error rather than a runtime condition.
    /// </exception>
    public HttpRevocationCollector(ICrlClient? crlClient = null, IOcspClient? ocspClient = null)
    {
        // Passing neither client is rejected here, so the loop below always has at least one
        // fetcher to use.
        if (crlClient == null && ocspClient == null)
        {
            throw new ArgumentException(
                "At least one of ICrlClient or IOcspClient must be supplied.");
        }
        _crlClient = crlClient;
        _ocspClient = ocspClient;
    }

    /// <inheritdoc />
    public async Task<RevocationDataSet> CollectAsync(
        CertificateChain chain,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(chain);

        var crls = new List<byte[]>();
        var ocsps = new List<byte[]>();
        // One set holds both kinds, prefixed "ocsp:" and "crl:", so a CRL URL shared by two
        // certificates is fetched only once, and a URL that differs only in case counts as the
        // same one. An OCSP answer is about one certificate, so its key also names the certificate.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        for (int i = 0; i < chain.Certificates.Count; i++)
        {
            var cert = chain.Certificates[i];
            // A subject equal to its issuer byte for byte marks a self-signed root, which gets no
            // revocation data.
            if (cert.SubjectName.RawData.AsSpan().SequenceEqual(cert.IssuerName.RawData))
            {
                continue;
            }
            // The issuer is taken to be the next entry, so the chain must run leaf first; the last
            // certificate has no issuer and is skipped for OCSP.
            var issuer = i + 1 < chain.Certificates.Count ? chain.Certificates[i + 1] : null;

            // OCSP first (preferred when available — fresher + provides CMS-ready data).
            if (_ocspClient != null && issuer != null)
            {
                foreach (var url in cert.GetOcspResponderUrls())
                {
                    // A URL already tried for this certificate is skipped.
                    if (!seen.Add($"ocsp:{cert.Thumbprint}:{url}"))
                    {
                        continue;
                    }
                    var bytes = await _ocspClient
                        .FetchAsync(cert, issuer, url, cancellationToken)
                        .ConfigureAwait(false);
                    if (bytes != null)
                    {
                        ocsps.Add(bytes);
                        // Stop at the first responder that answers, giving at most one OCSP
                        // response per certificate.
                        break;
                    }
                }
            }

            // CRL fallback (always eligible — embedded next to the cert even if OCSP also succeeded).
            if (_crlClient != null)
            {
                // Runs whether or not OCSP succeeded, so a certificate can contribute both kinds.
                foreach (var url in cert.GetCrlDistributionPointUrls())
                {
                    if (!seen.Add($"crl:{url}"))
                    {
                        continue;
                    }
                    var bytes = await _crlClient
                        .FetchAsync(url, cancellationToken)
                        .ConfigureAwait(false);
                    if (bytes != null)
                    {
                        crls.Add(bytes);
                        // At most one CRL per certificate; later distribution points are tried
                        // only when earlier ones return null.
                        break;
                    }
                }
            }
        }

        return new RevocationDataSet(crls, ocsps);
    }
}
