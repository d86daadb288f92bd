using System.Security.Cryptography.X509Certificates;

namespace ZalviRel.Validation;

/// <summary>Finds the issuer of a certificate; null when none is found.</summary>
public interface ICertificateResolver
{
    Task<X509Certificate2?> ResolveIssuerAsync(X509Certificate2 certificate, CancellationToken cancellationToken = default);
}
