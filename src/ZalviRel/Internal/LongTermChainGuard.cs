using ZalviRel.Exceptions;
using ZalviRel.Validation;

namespace ZalviRel.Internal;

/// <summary>
/// Guards against an incomplete chain: if AIA resolution stopped because of a network error,
/// chain building would return a certificate chain that stops mid-way without a root.
/// Long-term (X-L / ES-X-Long) data is not acceptable for such a path.
/// </summary>
internal static class LongTermChainGuard
{
    public static void RequireReachesRoot(CertificateChain chain)
    {
        var lastCert = chain.Certificates[^1];
        // The root test compares raw subject and issuer name bytes, which is stricter than
        // X509Name equivalence. A root whose two names are encoded differently is rejected.
        if (!lastCert.SubjectName.RawData.AsSpan().SequenceEqual(lastCert.IssuerName.RawData.AsSpan()))
        {
            throw new LongTermDataException(
                $"Certificate chain could not be completed to a self-signed root; resolution stopped at '{lastCert.Subject}'. Long-term signatures require the full CA path embedded — check AIA (caIssuers) reachability from this host or configure a static certificate bundle.");
        }
    }
}
