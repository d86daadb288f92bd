/*
 * Produces CAdES or XAdES signatures whose private-key step happens elsewhere. StartAsync runs a
 * chosen signer on a background task with a DeferredSigner and waits until that signer asks for
 * bytes to sign. It then stores the waiting signer and its task under a fresh random id and
 * returns those bytes. CompleteFromRawSignatureAsync removes the id, gives the signer the raw
 * signature and awaits the rest of signing, such as timestamping or revocation data. Cancel and
 * the expiry sweep release signers that never receive a signature, so that no background task
 * stays blocked.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ZalviRel.Abstractions;
using ZalviRel.Cades;
using ZalviRel.Revocation;
using ZalviRel.Server.Abstractions;
using ZalviRel.Timestamping;
using ZalviRel.Validation;
using ZalviRel.Xades;

namespace ZalviRel.Server.Sessions;

/// <summary>
/// Hash-only signing engine. A prepare call runs the real CAdES/XAdES signer on a background task
/// with a <see cref="DeferredSigner"/> as its <see cref="ISigner"/>; the bytes the signer asks to
/// have signed are handed out under a session id, and the signer stays blocked until
/// <see cref="CompleteFromRawSignatureAsync"/> brings the raw signature back (or the session TTL
/// runs out, or <see cref="Cancel"/> releases it).
/// </summary>
public sealed class HashOnlySignSession : IHashOnlySignSession
{
    /// <summary>
    /// Null disables the configured authority; timestamped or long-term prepares then need an
    /// override.
    /// </summary>
    private readonly ITimestampClient? _timestampClient;
    /// <summary>
    /// Used both as the DeferredSigner's wait limit and as the session's expiry in the dictionary.
    /// </summary>
    private readonly TimeSpan _sessionTtl;
    private readonly HashAlgorithmName? _timestampAlgorithm;
    private readonly ICertificateResolver _certificateResolver;
    private readonly IRevocationCollector _revocationCollector;
    /// <summary>
    /// Entries leave only through completion, Cancel or the expiry sweep, which all remove by key.
    /// </summary>
    private readonly ConcurrentDictionary<string, PreparedSession> _sessions = new(StringComparer.Ordinal);

    public HashOnlySignSession(
        ITimestampClient? timestampClient,
        TimeSpan sessionTtl,
        HashAlgorithmName? timestampAlgorithm,
        ICertificateResolver certificateResolver,
        IRevocationCollector revocationCollector)
    {
        ArgumentNullException.ThrowIfNull(certificateResolver);
        ArgumentNullException.ThrowIfNull(revocationCollector);

        _timestampClient = timestampClient;
        _sessionTtl = sessionTtl;
        _timestampAlgorithm = timestampAlgorithm;
        _certificateResolver = certificateResolver;
        _revocationCollector = revocationCollector;
    }

    public bool TimestampAvailable => _timestampClient is not null;

    /// <summary>Long-term data needs the timestamp plus the resolver and collector, which are always set.</summary>
    public bool LongTermAvailable => TimestampAvailable;

    /// <summary>
    /// The signer is chosen in this order: long-term signer first, then timestamped signer, then
    /// plain signer; long-term therefore always fetches a timestamp.
    /// </summary>
    public Task<HashOnlyPrepareResult> PrepareDataToSignAsync(
        byte[] content,
        X509Certificate2 signerCertificate,
        CadesSignerOptions? options = null,
        bool applyTimestamp = false,
        HashOnlyTimestampOverride? timestampOverride = null,
        bool applyLongTerm = false,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(content);
        options ??= new CadesSignerOptions();
        // This method is not async, so a missing authority throws here directly instead of
        // returning a faulted Task, before any signer starts.
        var tsa = applyTimestamp || applyLongTerm ? Timestamp(timestampOverride) : default;

        // Long-term signing is reported as timestamped too, since it embeds a timestamp.
        return StartAsync(signerCertificate, options.DigestAlgorithm, applyTimestamp || applyLongTerm, applyLongTerm, signer =>
            applyLongTerm
                ? new CadesEsxLongSigner(_certificateResolver, _revocationCollector, tsa.Client, options, tsa.ImprintHash)
                    .SignAsync(content, signer, signer.SessionCt)
                : applyTimestamp
                    ? new CadesTSigner(tsa.Client, options, tsa.ImprintHash).SignAsync(content, signer, signer.SessionCt)
                    : Task.FromResult(new CadesSigner(options).Sign(content, signer)),
            cancellationToken);
    }

    /// <summary>
    /// Takes no long-term flag and no timestamp override; timestamping always uses the configured
    /// authority.
    /// </summary>
    public Task<HashOnlyPrepareResult> PrepareDataToSignFromDigestAsync(
        byte[] messageDigest,
        X509Certificate2 signerCertificate,
        CadesSignerOptions? options = null,
        bool applyTimestamp = false,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(messageDigest);
        // A digest-only signer can only produce a detached CMS.
        options ??= new CadesSignerOptions { Detached = true };
        var tsa = applyTimestamp ? Timestamp(null) : default;

        return StartAsync(signerCertificate, options.DigestAlgorithm, applyTimestamp, false, async signer =>
        {
            // The CMS is built first, and the timestamp is then added to the finished signature.
            var cms = new CadesDigestSigner(options).Sign(messageDigest, signer);
            return applyTimestamp
                ? await CadesTSigner.AddTimestampAsync(cms, tsa.Client, tsa.ImprintHash, signer.SessionCt).ConfigureAwait(false)
                : cms;
        }, cancellationToken);
    }

    public Task<HashOnlyPrepareResult> PrepareXadesDataToSignAsync(
        byte[] xmlContent,
        X509Certificate2 signerCertificate,
        XadesHashOnlyOptions? options = null,
        bool applyTimestamp = false,
        HashOnlyTimestampOverride? timestampOverride = null,
        bool applyLongTerm = false,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(xmlContent);
        options ??= new XadesHashOnlyOptions();
        var tsa = applyTimestamp || applyLongTerm ? Timestamp(timestampOverride) : default;
        // The SHA-384 and SHA-512 digests get matching XML signature URIs; any other digest uses
        // the default options.
        var xadesOptions = XadesOptionsFor(options.DigestAlgorithm);

        return StartAsync(signerCertificate, options.DigestAlgorithm, applyTimestamp || applyLongTerm, applyLongTerm, async signer =>
        {
            if (applyLongTerm)
            {
                return await new XadesEsxLongSigner(_certificateResolver, _revocationCollector, tsa.Client, xadesOptions, tsa.ImprintHash)
                    .SignAsync(xmlContent, signer, signer.SessionCt).ConfigureAwait(false);
            }

            var signed = new XadesSigner(xadesOptions).Sign(xmlContent, signer);
            return applyTimestamp
                ? await XadesTSigner.AddTimestampAsync(signed, tsa.Client, tsa.ImprintHash, signer.SessionCt).ConfigureAwait(false)
                : signed;
        }, cancellationToken);
    }

    public async Task<byte[]> CompleteFromRawSignatureAsync(
        string sessionId,
        byte[] rawSignature,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(rawSignature);
        // Sweeping first makes an expired id count as not found.
        SweepExpired();
        // The id is single-use: it is removed before the signature goes in.
        if (!_sessions.TryRemove(sessionId, out var session))
        {
            throw new KeyNotFoundException($"Hash-only session '{sessionId}' not found, expired, or already completed.");
        }

        try
        {
            // This wakes the signer blocked on the background task.
            session.Signer.CompleteWith(rawSignature);
        }
        catch
        {
            // The id is gone, so nothing else would release the waiting signer.
            session.Signer.Cancel();
            throw;
        }

        // The cancellation token only stops this wait; the signing task itself runs on.
        return await session.Signing.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Null when the id is unknown, expired or already used.
    /// </summary>
    public bool? IsSessionTimestamped(string sessionId) =>
        _sessions.TryGetValue(sessionId, out var session) ? session.Timestamped : null;

    public bool? IsSessionLongTerm(string sessionId) =>
        _sessions.TryGetValue(sessionId, out var session) ? session.LongTerm : null;

    /// <summary>The certificate a pending session signs with, or null when the id is unknown.</summary>
    public X509Certificate2? GetSignerCertificate(string sessionId) =>
        _sessions.TryGetValue(sessionId, out var session) ? session.Signer.Certificate : null;

    /// <summary>Drops the session and releases its waiting signer.</summary>
    public void Cancel(string sessionId)
    {
        // TryRemove makes Cancel idempotent: only the caller that removes the entry releases the
        // signer.
        if (_sessions.TryRemove(sessionId, out var session))
        {
            session.Signer.Cancel();
        }
    }

    private async Task<HashOnlyPrepareResult> StartAsync(
        X509Certificate2 signerCertificate,
        HashAlgorithmName algorithm,
        bool timestamped,
        bool longTerm,
        Func<DeferredSigner, Task<byte[]>> sign,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(signerCertificate);
        // Only RSA keys are accepted; any other key type is rejected before a signer task starts.
        if (signerCertificate.GetRSAPublicKey() is null)
        {
            throw new CryptographicException("The signer certificate must carry an RSA public key.");
        }

        SweepExpired();
        var signer = new DeferredSigner(signerCertificate, _sessionTtl);
        // DeferredSigner.Sign blocks its thread, so the signer runs off the request thread.
        var signing = Task.Run(() => sign(signer), CancellationToken.None);
        try
        {
            // Races the signer's first request for bytes against the whole task. An aborted
            // request also ends the wait, and the catch block then releases the signer.
            var first = await Task.WhenAny(signer.DataToSignTask, signing).WaitAsync(cancellationToken).ConfigureAwait(false);
            // A task that finishes first either faulted, in which case awaiting it rethrows the
            // signer's own error, or ended without asking for a signature.
            if (first == signing)
            {
                // The signer ended before asking for a signature: surface its error.
                await signing.ConfigureAwait(false);
                throw new InvalidOperationException("The signer finished without requesting a signature.");
            }
        }
        catch
        {
            // Without this the background task would stay blocked until the TTL ran out.
            signer.Cancel();
            throw;
        }

        // This id has 32 hex characters and is independent of any caller's own session id.
        var sessionId = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        // The entry is stored only once the data to sign exists, so no listed session lacks it.
        _sessions[sessionId] = new PreparedSession(signer, signing, timestamped, longTerm, DateTimeOffset.UtcNow + _sessionTtl);
        // DataToSignTask has already completed here, so this await returns at once.
        return new HashOnlyPrepareResult(sessionId, await signer.DataToSignTask.ConfigureAwait(false), algorithm, timestamped, longTerm);
    }

    /// <summary>The override's TSA when given, else the configured one.</summary>
    private (ITimestampClient Client, HashAlgorithmName? ImprintHash) Timestamp(HashOnlyTimestampOverride? timestampOverride)
    {
        // An override replaces both the client and its imprint hash.
        if (timestampOverride is not null)
        {
            return (timestampOverride.Client, timestampOverride.ImprintHash);
        }

        return _timestampClient is not null
            ? (_timestampClient, _timestampAlgorithm)
            : throw new InvalidOperationException("No timestamp authority is configured for hash-only sessions.");
    }

    private void SweepExpired()
    {
        var now = DateTimeOffset.UtcNow;
        // ConcurrentDictionary allows removal during enumeration, so Cancel can run inside the
        // loop.
        foreach (var kv in _sessions)
        {
            if (kv.Value.ExpiresAt < now)
            {
                Cancel(kv.Key);
            }
        }
    }

    /// <summary>XMLDSig signature- and digest-method URIs for the XAdES digest.</summary>
    private static XadesSignerOptions XadesOptionsFor(HashAlgorithmName hash) => hash.Name switch
    {
        "SHA384" => new XadesSignerOptions
        {
            SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha384",
            DigestMethod = "http://www.w3.org/2001/04/xmldsig-more#sha384",
            CertDigestAlgorithm = hash,
        },
        "SHA512" => new XadesSignerOptions
        {
            SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha512",
            DigestMethod = "http://www.w3.org/2001/04/xmlenc#sha512",
            CertDigestAlgorithm = hash,
        },
        _ => new XadesSignerOptions(),
    };

    /// <summary>
    /// A waiting signer, the task that finishes the signature, the flags reported back, and the
    /// time after which the sweep releases the signer.
    /// </summary>
    private sealed record PreparedSession(
        DeferredSigner Signer,
        Task<byte[]> Signing,
        bool Timestamped,
        bool LongTerm,
        DateTimeOffset ExpiresAt);
}
