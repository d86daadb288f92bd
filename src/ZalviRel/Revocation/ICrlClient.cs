namespace ZalviRel.Revocation;

/// <summary>Fetches a CRL; returns its DER, or null on any failure.</summary>
public interface ICrlClient
{
    Task<byte[]?> FetchAsync(Uri url, CancellationToken cancellationToken = default);
}
