/*
 * Algorithm and Content are required; the three optional fields default to null when omitted.
 */
namespace ZalviRel.Server.AspNetCore.Models
{
    public sealed record HashSignPrepareRequest(
        string Algorithm,
        string Content,
        string? CertificateId = null,
        string? SignerCertificate = null,
        string? DigestAlgorithm = null);
}
