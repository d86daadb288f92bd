/*
 * Keeps redirect-sign sessions in an in-memory store and moves each one from Pending to
 * AwaitingSignature, then Signing, then Completed or Failed, with Cancelled as a side exit, while
 * the hash-only engine does the actual signing. CreateSessionAsync checks the request and stores
 * an entity. PrepareForDesktopAsync asks the hash engine for the data to sign and remembers its
 * hash session id, which CompleteCoreAsync later uses to hand over the raw signature. Every status
 * change happens under a lock on the entity itself, while hash-engine calls and callback HTTP
 * requests run outside the lock. Finished sessions stay readable for the retention period; expired
 * ones are swept, and OnExpired releases any signer they still hold.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZalviRel.Cades;
using ZalviRel.Server.Abstractions;
using ZalviRel.Server.Sessions;

namespace ZalviRel.Server.RedirectSession;

/// <summary>
/// Redirect-sign session engine over the hash-only engine. An integrator creates a session holding
/// its document; the user's desktop program reads it, sends its certificate, gets the data to sign,
/// signs it on its token and sends the raw signature back; the engine finishes the signature, keeps
/// the result for the integrator and reports it to the integrator's callback URL, signed with the
/// integrator's HMAC secret.
/// </summary>
public sealed class RedirectSignSession : IRedirectSignSession
{
    /// <summary>Header of the callback POST: lower-case hex HMAC-SHA256 of the body under the integrator's secret.</summary>
    public const string SignatureHeader = "X-ZalviRel-Signature";

    /// <summary>
    /// Web defaults give camelCase property names, and the string enum converter writes statuses by
    /// name, such as "Completed", so the HMAC covers exactly that text.
    /// </summary>
    private static readonly JsonSerializerOptions CallbackJson = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly IHashOnlySignSession _signSession;
    private readonly RedirectSignSessionOptions _options;
    /// <summary>
    /// Key for the MAC half of every session id made by NewSessionId; null is rejected in the
    /// constructor.
    /// </summary>
    private readonly byte[] _sessionIdSecret;
    /// <summary>
    /// Used only to POST callbacks; when none is supplied, a private HttpClient is created.
    /// </summary>
    private readonly HttpClient _callbackHttp;
    private readonly IntegratorTimestampClientCache _timestampClients;
    /// <summary>
    /// One store for all sessions; every lookup and sweep passes Retention and OnExpired, so expiry
    /// is handled the same way everywhere.
    /// </summary>
    private readonly RedirectSessionStore _store = new();

    public RedirectSignSession(
        IHashOnlySignSession signSession,
        RedirectSignSessionOptions options,
        byte[] sessionIdSecret,
        HttpClient? callbackHttpClient,
        IntegratorTimestampClientCache? timestampClients = null)
    {
        ArgumentNullException.ThrowIfNull(signSession);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(sessionIdSecret);

        _signSession = signSession;
        _options = options;
        _sessionIdSecret = sessionIdSecret;
        _callbackHttp = callbackHttpClient ?? new HttpClient();
        _timestampClients = timestampClients ?? new IntegratorTimestampClientCache();
    }

    public bool LongTermAvailable => _signSession.LongTermAvailable;

    /// <summary>
    /// How long a completed, cancelled or failed session stays readable, counted from the moment it
    /// reached that state; for example, 30 keeps results for 30 minutes.
    /// </summary>
    private TimeSpan Retention => TimeSpan.FromMinutes(_options.ResultRetentionMinutes);

    /// <summary>True when <paramref name="url"/> is absolute and its host is one of <paramref name="domains"/> or below one; an empty list allows every host.</summary>
    public static bool HostAllowed(string url, IReadOnlyList<string> domains) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
        (domains.Count == 0 || domains.Any(d =>
            uri.Host.Equals(d, StringComparison.OrdinalIgnoreCase) ||
            uri.Host.EndsWith("." + d, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Runs synchronously and returns a completed Task. The checks run in order (document, profile,
    /// timestamp authority, callback host), and the first one that fails throws.
    /// </summary>
    public Task<RedirectSessionCreateResult> CreateSessionAsync(RedirectSessionRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A null document or one of zero length both fail this pattern.
        if (request.DocumentBytes is not { Length: > 0 })
        {
            throw new ArgumentException("The document is empty.", nameof(request));
        }

        if (!RedirectSignatureProfile.TryParse(request.SignatureProfile, out var profile))
        {
            throw new ArgumentException($"Unknown signature profile '{request.SignatureProfile}'.", nameof(request));
        }

        // A timestamped profile needs either a timestamp authority supplied with the request or
        // one configured on the hash engine; without either, the session is refused at creation
        // rather than failing later at prepare.
        if (profile.IsTimestamped && request.Timestamp is null && !_signSession.TimestampAvailable)
        {
            throw new NotSupportedException($"{profile.Canonical} needs a timestamp authority; none is configured.");
        }

        // An empty callback URL means no callback is sent. Otherwise the host must equal an
        // allowed domain or lie under it: with "example.com" allowed, "api.example.com" passes,
        // but "badexample.com" fails because the suffix check includes the dot.
        if (!string.IsNullOrEmpty(request.CallbackUrl) && !HostAllowed(request.CallbackUrl, _options.AllowedCallbackDomains))
        {
            throw new ArgumentException($"The callback URL '{request.CallbackUrl}' is not allowed.", nameof(request));
        }

        // Creating a session also sweeps expired ones, so the store is pruned even when nothing
        // else reads it.
        _store.Sweep(Retention, OnExpired);
        // Example: TtlMinutes 120 with MaxTtlMinutes 60 gives 60; a TtlMinutes of 0 or below gives
        // DefaultTtlMinutes.
        var ttl = request.TtlMinutes > 0 ? Math.Min(request.TtlMinutes, _options.MaxTtlMinutes) : _options.DefaultTtlMinutes;
        var expiresAt = DateTimeOffset.UtcNow.AddMinutes(ttl);
        var sessionId = NewSessionId();
        _store.Add(new RedirectSessionEntity(sessionId, request, profile, expiresAt));
        // The returned URL is the base URL plus "/session/" plus the id, which matches the desktop
        // controller's route.
        return Task.FromResult(new RedirectSessionCreateResult(
            sessionId, _options.SessionBaseUrl.TrimEnd('/') + "/session/" + sessionId, expiresAt));
    }

    public async Task<RedirectSessionDesktopData> PrepareForDesktopAsync(
        string sessionId, X509Certificate2 signerCertificate,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(signerCertificate);
        // Throws RedirectSessionNotFoundException when the store no longer holds the id.
        var entity = Require(sessionId);
        string? previous;
        lock (entity)
        {
            // Only a fresh or already prepared session can be prepared; Signing, Completed, Failed
            // and Cancelled give a conflict.
            if (entity.Status is not (RedirectSessionStatus.Pending or RedirectSessionStatus.AwaitingSignature))
            {
                throw new RedirectSessionConflictException(sessionId, $"Redirect-sign session '{sessionId}' is {entity.Status}.");
            }

            // Only the previous hash id is read under the lock, because the prepare call below
            // awaits and must not hold it.
            previous = entity.HashSessionId;
        }

        // A second prepare (another certificate, a retry) replaces the first.
        if (previous is not null && _signSession is HashOnlySignSession hashSession)
        {
            // Releasing the previous hash session frees its blocked signer. Only the concrete
            // HashOnlySignSession is cancelled here; other implementations are left alone.
            hashSession.Cancel(previous);
        }

        var request = entity.Request;
        var profile = entity.Profile;
        // A timestamp client is resolved through the cache only when the profile is timestamped
        // and the request carries its own authority; null lets the hash engine use its configured
        // one.
        var timestamp = profile.IsTimestamped && request.Timestamp is not null ? _timestampClients.Resolve(request.Timestamp) : null;
        // The XAdES path takes only the digest algorithm from these options; the CAdES path takes
        // them whole.
        var options = request.Options ?? new CadesSignerOptions();
        var prepared = profile.Format == RedirectSignatureFormat.Xades
            ? await _signSession.PrepareXadesDataToSignAsync(request.DocumentBytes, signerCertificate,
                new XadesHashOnlyOptions(options.DigestAlgorithm), profile.IsTimestamped, timestamp, profile.IsLongTerm,
                cancellationToken).ConfigureAwait(false)
            : await _signSession.PrepareDataToSignAsync(request.DocumentBytes, signerCertificate,
                options, profile.IsTimestamped, timestamp, profile.IsLongTerm, cancellationToken).ConfigureAwait(false);

        // The hint certificate is passed on as DER when present, and DisplayName and Origin apply
        // their fallbacks.
        var data = new RedirectSessionDesktopData(
            prepared.DataToSign,
            prepared.Algorithm.Name!,
            DisplayName(request),
            request.SignerCertificateHint?.RawData,
            Origin(request));
        // The results are recorded together so that GetDataForDesktopAsync and CompleteCoreAsync
        // see a consistent entity; the AwaitingSignature status is what makes those two calls
        // accept the session.
        lock (entity)
        {
            entity.HashSessionId = prepared.SessionId;
            entity.DesktopData = data;
            // Kept as DER for the certificate-matching Complete overload and for the callback and
            // result payloads.
            entity.SignerCertDer = signerCertificate.RawData;
            entity.Status = RedirectSessionStatus.AwaitingSignature;
        }

        return data;
    }

    /// <summary>
    /// Returns the data saved by the last prepare without recomputing it, and only while the
    /// session awaits a signature.
    /// </summary>
    public Task<RedirectSessionDesktopData> GetDataForDesktopAsync(string sessionId, CancellationToken cancellationToken = default)
    {
        var entity = Require(sessionId);
        lock (entity)
        {
            return entity.DesktopData is { } data && entity.Status == RedirectSessionStatus.AwaitingSignature
                ? Task.FromResult(data)
                : throw new RedirectSessionConflictException(sessionId, $"Redirect-sign session '{sessionId}' has no data to sign ({entity.Status}).");
        }
    }

    /// <summary>
    /// Completes without checking which certificate produced the signature.
    /// </summary>
    public Task<byte[]> CompleteAsync(string sessionId, byte[] rawSignature, CancellationToken cancellationToken = default) =>
        CompleteCoreAsync(sessionId, rawSignature, null, cancellationToken);

    /// <summary>Completes only when <paramref name="signerCertificate"/> is the certificate the session was prepared with.</summary>
    public Task<byte[]> CompleteAsync(string sessionId, byte[] rawSignature, X509Certificate2 signerCertificate,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(signerCertificate);
        return CompleteCoreAsync(sessionId, rawSignature, signerCertificate, cancellationToken);
    }

    /// <summary>
    /// The status change and the read of the hash id happen under one lock, so after this no
    /// prepare or complete can proceed. The hash session is released and the callback sent after
    /// the lock is left.
    /// </summary>
    public async Task CancelAsync(string sessionId, string? reason = null, CancellationToken cancellationToken = default)
    {
        var entity = Require(sessionId);
        string? hashSessionId;
        lock (entity)
        {
            if (entity.Status is not (RedirectSessionStatus.Pending or RedirectSessionStatus.AwaitingSignature))
            {
                throw new RedirectSessionConflictException(sessionId, $"Redirect-sign session '{sessionId}' is {entity.Status}.");
            }

            entity.Status = RedirectSessionStatus.Cancelled;
            entity.RetainUntil = DateTimeOffset.UtcNow + Retention;
            hashSessionId = entity.HashSessionId;
        }

        if (hashSessionId is not null && _signSession is HashOnlySignSession hashSession)
        {
            hashSession.Cancel(hashSessionId);
        }

        // The callback carries the caller's reason, or "Cancelled" when none is given.
        await SendCallbackAsync(entity, reason ?? "Cancelled", cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Null when the store no longer finds the id.
    /// </summary>
    public Task<RedirectSessionStatus?> GetStatusAsync(string sessionId, CancellationToken cancellationToken = default) =>
        Task.FromResult(Find(sessionId)?.Status);

    public Task<RedirectSessionInfo?> GetSessionInfoAsync(string sessionId, CancellationToken cancellationToken = default)
    {
        if (Find(sessionId) is not { } entity)
        {
            return Task.FromResult<RedirectSessionInfo?>(null);
        }

        var request = entity.Request;
        // Content type and file extension come from the profile's canonical name.
        var content = RedirectSignContentType.Resolve(entity.Profile.Canonical);
        return Task.FromResult<RedirectSessionInfo?>(new RedirectSessionInfo(
            sessionId, entity.Status, DisplayName(request), Origin(request), entity.ExpiresAt,
            request.SuccessRedirectUrl, request.CancelRedirectUrl, content.ContentType, content.FileExtension,
            request.ReturnMode, entity.Profile.IsTimestamped));
    }

    /// <summary>The session's result; the signed content is empty until it is completed.</summary>
    public Task<RedirectSessionResult?> GetResultAsync(string sessionId, CancellationToken cancellationToken = default)
    {
        if (Find(sessionId) is not { } entity)
        {
            return Task.FromResult<RedirectSessionResult?>(null);
        }

        var request = entity.Request;
        var content = RedirectSignContentType.Resolve(entity.Profile.Canonical);
        lock (entity)
        {
            // Before completion the result carries an empty content array and no certificate, so a
            // caller must check Status rather than the content.
            var completed = entity.Status == RedirectSessionStatus.Completed;
            return Task.FromResult<RedirectSessionResult?>(new RedirectSessionResult(
                sessionId, entity.Status, request.IntegratorId ?? "",
                completed ? entity.SignedContent! : [], completed ? entity.SignerCertDer : null,
                request.Nonce, request.Metadata, entity.CompletedAt,
                content.ContentType, content.FileExtension, entity.Profile.IsTimestamped));
        }
    }

    public Task<RedirectPostDeliveryResult?> GetPostDeliveryAsync(
        string sessionId,
        bool consume,
        CancellationToken cancellationToken = default)
    {
        if (Find(sessionId) is not { } entity)
        {
            return Task.FromResult<RedirectPostDeliveryResult?>(RedirectPostDeliveryResult.NotFound);
        }

        lock (entity)
        {
            // Checked in this order: not completed, then not POST return mode, then already
            // consumed. The first that applies is returned.
            var outcome = entity.Status != RedirectSessionStatus.Completed ? RedirectPostDeliveryResult.NotCompleted
                : entity.Request.ReturnMode != RedirectReturnMode.Post ? RedirectPostDeliveryResult.WrongReturnMode
                : entity.PostDeliveryConsumed ? RedirectPostDeliveryResult.AlreadyConsumed
                : null;
            if (outcome is not null)
            {
                return Task.FromResult<RedirectPostDeliveryResult?>(outcome);
            }

            // With consume false, a caller can read the delivery without spending it; consume true
            // makes every later call return AlreadyConsumed.
            entity.PostDeliveryConsumed = consume;
            // The same signed payload the callback carries, with no error reason, so the
            // integrator can check the POSTed result with the same HMAC.
            var (payload, signature) = SignedCallback(entity, null);
            var request = entity.Request;
            return Task.FromResult<RedirectPostDeliveryResult?>(new RedirectPostDeliveryResult(
                RedirectPostDeliveryOutcome.Ready,
                new RedirectPostDelivery(
                    request.SuccessRedirectUrl,
                    request.IntegratorId ?? "",
                    sessionId,
                    entity.Status.ToString(),
                    request.Nonce,
                    request.Metadata?.GetRawText() ?? "",
                    entity.CompletedAt?.ToString("O") ?? "",
                    Convert.ToBase64String(entity.SignedContent!),
                    Convert.ToBase64String(entity.SignerCertDer!),
                    payload,
                    signature)));
        }
    }

    /// <summary>
    /// Moves the session to Signing under the lock, hands the signature to the hash engine outside
    /// it, and then records Completed or Failed and sends the callback.
    /// </summary>
    private async Task<byte[]> CompleteCoreAsync(string sessionId, byte[] rawSignature, X509Certificate2? signerCertificate,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(rawSignature);
        var entity = Require(sessionId);
        string hashSessionId;
        lock (entity)
        {
            // A null HashSessionId would mean prepare never finished, so it is refused along with
            // any other status.
            if (entity.Status != RedirectSessionStatus.AwaitingSignature || entity.HashSessionId is null)
            {
                throw new RedirectSessionConflictException(sessionId, $"Redirect-sign session '{sessionId}' is not awaiting a signature ({entity.Status}).");
            }

            // The certificates are compared byte for byte in DER form; a different certificate,
            // even one with the same key, is a conflict.
            if (signerCertificate is not null && !signerCertificate.RawData.AsSpan().SequenceEqual(entity.SignerCertDer))
            {
                throw new RedirectSessionConflictException(sessionId, "The certificate is not the one the session was prepared with.");
            }

            // Setting Signing before the lock is released means a concurrent complete, prepare or
            // cancel on this session gets a conflict, so only one signature is ever forwarded.
            entity.Status = RedirectSessionStatus.Signing;
            hashSessionId = entity.HashSessionId;
        }

        byte[] signed;
        try
        {
            signed = await _signSession.CompleteFromRawSignatureAsync(hashSessionId, rawSignature, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Any failure, including cancellation, marks the session Failed and starts its
            // retention. The callback carries the exception message and is sent with
            // CancellationToken.None so an aborted request still notifies the integrator; the
            // rethrow leaves the error response to the caller.
            lock (entity)
            {
                entity.Status = RedirectSessionStatus.Failed;
                entity.RetainUntil = DateTimeOffset.UtcNow + Retention;
            }

            await SendCallbackAsync(entity, ex.Message, CancellationToken.None).ConfigureAwait(false);
            throw;
        }

        lock (entity)
        {
            entity.SignedContent = signed;
            entity.CompletedAt = DateTimeOffset.UtcNow;
            entity.Status = RedirectSessionStatus.Completed;
            // Retention runs from completion.
            entity.RetainUntil = entity.CompletedAt + Retention;
        }

        await SendCallbackAsync(entity, null, cancellationToken).ConfigureAwait(false);
        return signed;
    }

    /// <summary>POSTs the signed callback to the session's callback URL; a receiver that fails does not fail the session.</summary>
    private async Task SendCallbackAsync(RedirectSessionEntity entity, string? errorReason, CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(entity.Request.CallbackUrl))
        {
            return;
        }

        string payload, signature;
        // The payload is built under the lock from one snapshot of status, content and
        // certificate.
        lock (entity)
        {
            (payload, signature) = SignedCallback(entity, errorReason);
        }

        using var message = new HttpRequestMessage(HttpMethod.Post, entity.Request.CallbackUrl)
        {
            Content = new StringContent(payload, Encoding.UTF8, "application/json"),
        };
        message.Headers.Add(SignatureHeader, signature);
        // Only transport errors and timeouts are swallowed, and the response status is never
        // inspected, so a receiver that rejects the callback still leaves the session as it is.
        try
        {
            using var response = await _callbackHttp.SendAsync(message, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
        }
    }

    /// <summary>The callback JSON and its hex HMAC-SHA256 under the integrator's secret.</summary>
    private static (string Payload, string Signature) SignedCallback(RedirectSessionEntity entity, string? errorReason)
    {
        var request = entity.Request;
        // For a session that has not completed, content and certificate are null and the time is
        // the current time, not a completion time.
        var completed = entity.Status == RedirectSessionStatus.Completed;
        var payload = JsonSerializer.Serialize(new RedirectSessionCallback(
            entity.SessionId,
            entity.Status,
            request.Nonce,
            request.Metadata,
            completed ? Convert.ToBase64String(entity.SignedContent!) : null,
            completed ? Convert.ToBase64String(entity.SignerCertDer!) : null,
            entity.CompletedAt ?? DateTimeOffset.UtcNow,
            errorReason), CallbackJson);
        // The signature is 64 lower-case hex characters over the exact UTF-8 bytes of the payload.
        var signature = Convert.ToHexStringLower(HMACSHA256.HashData(request.CallbackHmacSecret ?? [], Encoding.UTF8.GetBytes(payload)));
        return (payload, signature);
    }

    /// <summary>16 random bytes and their HMAC under the id secret, in hex: letters and digits only.</summary>
    private string NewSessionId()
    {
        // The id is 32 hex characters of random bytes followed by 32 hex characters from the first
        // 16 MAC bytes, 64 upper-case hex characters in all.
        var random = RandomNumberGenerator.GetBytes(16);
        return Convert.ToHexString(random) + Convert.ToHexString(HMACSHA256.HashData(_sessionIdSecret, random).AsSpan(0, 16));
    }

    private RedirectSessionEntity? Find(string sessionId) => _store.Find(sessionId, Retention, OnExpired);

    private RedirectSessionEntity Require(string sessionId) => Find(sessionId) ?? throw new RedirectSessionNotFoundException(sessionId);

    /// <summary>Releases the signer an expired session still holds.</summary>
    private void OnExpired(RedirectSessionEntity entity)
    {
        // Only a session that reached prepare holds a hash id; the release happens only when the
        // engine is the concrete HashOnlySignSession.
        if (entity.HashSessionId is not null && _signSession is HashOnlySignSession hashSession)
        {
            hashSession.Cancel(entity.HashSessionId);
        }
    }

    private static string DisplayName(RedirectSessionRequest request) =>
        string.IsNullOrWhiteSpace(request.DocumentDisplayName) ? "document" : request.DocumentDisplayName;

    /// <summary>The host the user returns to, which the desktop shows as the session's origin.</summary>
    private static string Origin(RedirectSessionRequest request) =>
        Uri.TryCreate(request.SuccessRedirectUrl, UriKind.Absolute, out var uri) ? uri.Host : request.IntegratorId ?? "";
}
