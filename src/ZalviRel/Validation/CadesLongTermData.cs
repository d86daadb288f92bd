using System.Security.Cryptography.X509Certificates;

namespace ZalviRel.Validation;

/// <summary>
/// Summary of the certificate-values and revocation-values embedded in a CAdES signer, with the
/// signer's revocation verdict taken from the verified CRLs.
/// </summary>
public sealed record CadesLongTermData(
    IReadOnlyList<X509Certificate2> EmbeddedCertificates,
    int EmbeddedCrlCount,
    int EmbeddedOcspResponseCount,
    RevocationStatus SignerRevocationStatus);
