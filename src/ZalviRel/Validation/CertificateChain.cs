using System.Security.Cryptography.X509Certificates;

namespace ZalviRel.Validation;

/// <summary>A certificate path, leaf first and root (when reached) last.</summary>
public sealed record CertificateChain(IReadOnlyList<X509Certificate2> Certificates);
