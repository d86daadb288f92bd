namespace ZalviRel.Server.AspNetCore.Models
{
    /// <summary>
    /// Request body for preparing a redirect signing session.
    /// Contains the signer's X509 certificate.
    /// </summary>
    public sealed record RedirectSignPrepareRequest(
        string SignerCertificate);

    /// <summary>
    /// Response from preparing a redirect signing session.
    /// Contains the data-to-sign to be signed by the signer.
    /// </summary>
    public sealed record RedirectSignPrepareResponse(
        string DataToSign,
        string Algorithm,
        string DocumentName,
        string Origin);
}
