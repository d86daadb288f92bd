namespace ZalviRel.Timestamping;

/// <summary>The TSA URL, optional HTTP Basic credentials and an optional request policy OID.</summary>
public sealed record TimestampClientOptions(Uri Url)
{
    public string? Username { get; init; }
    public string? Password { get; init; }
    public string? PolicyOid { get; init; }
}
