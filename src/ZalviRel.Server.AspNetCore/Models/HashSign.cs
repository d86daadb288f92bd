/*
 * Immutable records for a two-step signing exchange: preparation returns a session and data to
 * sign, completion sends a raw signature, yielding signed CMS or an error.
 */
namespace ZalviRel.Server.AspNetCore.Models
{
    public sealed record HashSignPrepareResponse(
        string SessionId,
        string DataToSign,
        int TtlSeconds
    );

    public sealed record HashSignCompleteRequest(
        string SessionId,
        string RawSignature
    );

    public sealed record HashSignCompleteResponse(
        string SignedCms,
        string SignerCertificate
    );

    public sealed record HashSignErrorResponse(
        string Error,
        string Message);
}
