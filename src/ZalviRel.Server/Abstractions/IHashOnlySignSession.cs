using System.Security.Cryptography.X509Certificates;
using ZalviRel.Cades;

namespace ZalviRel.Server.Abstractions;

/// <summary>
/// Two-phase hash-only signing contract: a prepare call stores state under a session id and returns
/// the hash for the device, then CompleteFromRawSignatureAsync consumes that state to produce the
/// signed CMS.
/// </summary>
public interface IHashOnlySignSession
{
    /// <summary>
    /// Validates the certificate, builds the CAdES container, computes the hash in-package,
    /// and returns the data the device must sign.
    /// </summary>
    /// <param name="timestampOverride">
    /// Optional timestamp client, with the hash algorithm of its imprint, used instead of the configured TSA.
    /// When null (default), the configured TSA is used.
    /// </param>
    /// <param name="applyLongTerm">
    /// When <see langword="true"/>, Certificate Values + Revocation Values are included
    /// so the output is ES-X Long.
    /// </param>
    Task<HashOnlyPrepareResult> PrepareDataToSignAsync(
        byte[] content,
        X509Certificate2 signerCertificate,
        CadesSignerOptions? options = null,
        bool applyTimestamp = false,
        HashOnlyTimestampOverride? timestampOverride = null,
        bool applyLongTerm = false,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// True when the timestamp path is functional.
    /// </summary>
    bool TimestampAvailable { get; }

    /// <summary>
    /// True when long-term (LTV) enrichment is functional.
    /// </summary>
    bool LongTermAvailable { get; }

    /// <summary>
    /// Returns <see langword="true"/> if the stored prepared session was created with
    /// timestamping, <see langword="false"/> if it was created without,
    /// or <see langword="null"/> if the session does not exist or has already been consumed.
    /// </summary>
    bool? IsSessionTimestamped(string sessionId);

    /// <summary>
    /// Returns <see langword="true"/> if the stored prepared session was created with
    /// long-term enrichment, <see langword="false"/> if it was created without,
    /// or <see langword="null"/> if the session does not exist or has already been consumed.
    /// </summary>
    bool? IsSessionLongTerm(string sessionId);

    /// <summary>
    /// Back-half of the raw-device session lifecycle. Looks up the prepared state stored under
    /// <paramref name="sessionId"/>, feeds the raw signature back in and
    /// produces the finished signed CMS bytes.
    /// </summary>
    Task<byte[]> CompleteFromRawSignatureAsync(
        string sessionId,
        byte[] rawSignature,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Signer-hash variant of <see cref="PrepareDataToSignAsync"/>.
    ///
    /// The caller has already computed the message digest over the detached content
    /// and transmits only the digest.
    /// </summary>
    Task<HashOnlyPrepareResult> PrepareDataToSignFromDigestAsync(
        byte[] messageDigest,
        X509Certificate2 signerCertificate,
        CadesSignerOptions? options = null,
        bool applyTimestamp = false,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// XAdES hash-only preparation variant.
    ///
    /// The caller supplies the XML content bytes and an XAdES options record;
    /// the result holds the hash the device must sign.
    /// </summary>
    Task<HashOnlyPrepareResult> PrepareXadesDataToSignAsync(
        byte[] xmlContent,
        X509Certificate2 signerCertificate,
        XadesHashOnlyOptions? options = null,
        bool applyTimestamp = false,
        HashOnlyTimestampOverride? timestampOverride = null,
        bool applyLongTerm = false,
        CancellationToken cancellationToken = default);
}
