using System.Security.Cryptography.X509Certificates;

namespace ZalviRel.Revocation;

/// <summary>Asks an OCSP responder; returns the DER of the BasicOCSPResponse, or null on any failure.</summary>
public interface IOcspClient
{
    Task<byte[]?> FetchAsync(X509Certificate2 certificate, X509Certificate2 issuer, Uri url, CancellationToken cancellationToken = default);
}
