using System.Security.Cryptography;

using ZalviRel.Cades;
using ZalviRel.Timestamping;

namespace ZalviRel.Pades;

/// <summary>
/// Signer options for PAdES detached-CMS embedding. Mirrors
/// <see cref="CadesSignerOptions"/> for the CMS-level knobs and adds
/// PAdES-specific fields (signature placeholder size, signer contact
/// info, reason/location).
/// </summary>
public sealed record PadesSignerOptions
{
    /// <summary>
    /// Signature-form field name. Used as the AcroForm <c>/T</c>
    /// attribute. Must be unique within the document.
    /// </summary>
    public string FieldName { get; init; } = "ZalviRelSignature";

    /// <summary>Digest algorithm for CMS.</summary>
    public HashAlgorithmName DigestAlgorithm { get; init; } = HashAlgorithmName.SHA256;

    /// <summary>
    /// Reserved zero-padded byte budget for the CMS blob inside the
    /// <c>/Contents</c> hex string. Must cover the CMS plus optional
    /// timestamp. Defaults to 32 KiB.
    /// </summary>
    public int ReservedSignatureSize { get; init; } = 32 * 1024;

    /// <summary>
    /// Optional reason string for the signature dictionary (<c>/Reason</c>).
    /// </summary>
    public string? Reason { get; init; }

    /// <summary>
    /// Optional signing location string for the signature dictionary
    /// (<c>/Location</c>).
    /// </summary>
    public string? Location { get; init; }

    /// <summary>
    /// Optional contact info for the signature dictionary (<c>/ContactInfo</c>).
    /// </summary>
    public string? ContactInfo { get; init; }

    /// <summary>Optional RFC 3161 timestamp client.</summary>
    public ITimestampClient? TimestampClient { get; init; }

    /// <summary>
    /// Builds the CMS-level options. Only the digest algorithm carries over, and Detached is always
    /// true because PAdES keeps the signed PDF bytes outside the CMS and embeds the blob in
    /// /Contents. The reason, location, contact info, timestamp client and reserved size are not
    /// copied here.
    /// </summary>
    internal CadesSignerOptions ToCadesOptions() => new()
    {
        DigestAlgorithm = DigestAlgorithm,
        Detached = true,
    };
}
