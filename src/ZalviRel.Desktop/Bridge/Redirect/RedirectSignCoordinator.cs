/*
 * Two entry points, deep link and localhost, feed one private run that checks the session id and
 * server URL, then takes a single-permit semaphore without waiting. Each run's token links the
 * caller's token with a coordinator-wide shutdown source, so CancelInFlight reaches whatever the
 * engine is doing. Validation failures and cancellations come back as a RedirectResult; exceptions
 * other than cancellation and info-fetch client errors propagate to the caller.
 */
using ZalviRel.Desktop.Diagnostics;
using ZalviRel.Desktop.Services;

namespace ZalviRel.Desktop.Bridge.Redirect;

/// <summary>
/// Orchestrates a single redirect sign job: validate → fetch info → gate on status →
/// delegate to the sign engine → return a <see cref="RedirectResult"/>.
/// Single-flight: overlapping deep-link requests are rejected with BUSY while a sign
/// is in progress.
/// </summary>
public sealed class RedirectSignCoordinator : IRedirectSignService
{
    private readonly BridgeOptions _options;
    private readonly IRedirectSignEngine _engine;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Never reset: after CancelInFlight, each later run gets an already-cancelled linked token and
    /// returns Cancelled at the gate.
    /// </summary>
    private readonly CancellationTokenSource _shutdownCts = new();

    public RedirectSignCoordinator(BridgeOptions options, IRedirectSignEngine engine)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _engine = engine ?? throw new ArgumentNullException(nameof(engine));
    }

    public bool IsBusy => _gate.CurrentCount == 0;

    /// <summary>Cancels any in-flight sign (app shutdown). Never shows UI on teardown.</summary>
    public void CancelInFlight()
    {
        // Cancel runs registered callbacks, such as the dialog's vm.Cancel, synchronously and may
        // rethrow their exceptions; they are swallowed so shutdown continues.
        try { _shutdownCts.Cancel(); } catch { /* ignore */ }
    }

    /// <inheritdoc cref="IRedirectSignService.RunFromDeepLinkAsync"/>
    public Task<RedirectResult> RunFromDeepLinkAsync(string sessionId, CancellationToken ct = default)
        => RunAsync(sessionId, _options.RedirectServerBaseUrl, "deep-link", ct);

    /// <inheritdoc cref="IRedirectSignService.RunFromLocalhostAsync"/>
    public Task<RedirectResult> RunFromLocalhostAsync(string sessionId, string serverBaseUrl, CancellationToken ct = default)
        => RunAsync(sessionId, string.IsNullOrWhiteSpace(serverBaseUrl) ? _options.RedirectServerBaseUrl : serverBaseUrl, "localhost", ct);

    /// <summary>
    /// The via argument only labels the log. Validation happens before the gate, so malformed
    /// requests are refused without occupying the single slot.
    /// </summary>
    private async Task<RedirectResult> RunAsync(string sessionId, string serverBaseUrl, string via, CancellationToken ct)
    {
        DesktopLog.RedirectStart(sessionId, via);

        if (!RedirectSignValidation.IsValidSessionId(sessionId))
        {
            DesktopLog.RedirectValidationFailed(sessionId, "INVALID_SESSION_ID");
            return RedirectResult.Fail("INVALID_SESSION_ID", "Oturum kimliği geçersiz.");
        }

        // On success baseUrl holds the checked URL, and the engine receives that value instead of
        // the raw argument; a null urlError falls back to SERVER_URL_INVALID.
        if (!RedirectSignValidation.TryValidateServerBaseUrl(
                serverBaseUrl,
                _options.RedirectAllowedServerHosts,
                out string? baseUrl,
                out string? urlError))
        {
            DesktopLog.RedirectValidationFailed(sessionId, urlError ?? "SERVER_URL_INVALID");
            return RedirectResult.Fail(urlError ?? "SERVER_URL_INVALID", "Sunucu adresi güvenli listede değil ya da geçersiz.");
        }

        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _shutdownCts.Token);
        var token = linked.Token;

        try
        {
            // A zero timeout returns false at once when another sign holds the permit. This block
            // sits outside the try/finally below, so a BUSY or cancelled caller never releases a
            // permit it did not take.
            if (!await _gate.WaitAsync(0, token).ConfigureAwait(false))
            {
                DesktopLog.RedirectBusy(sessionId);
                return RedirectResult.Fail("BUSY", "Şu anda başka bir imza işlemi sürüyor.");
            }
        }
        catch (OperationCanceledException)
        {
            DesktopLog.RedirectCancelled(sessionId);
            return RedirectResult.Cancelled();
        }

        try
        {
            RedirectSessionInfoResult info;
            try
            {
                // baseUrl is non-null here because the validation above returned true.
                info = await _engine.FetchInfoAsync(baseUrl!, sessionId, token).ConfigureAwait(false);
            }
            catch (RedirectSignClientException ex)
            {
                DesktopLog.Error("redirect.info-fetch failed sid=" + LogRedaction.SessionId(sessionId), ex);
                // Only client errors map to SESSION_INFO_FAILED; cancellation falls through to the
                // outer catch.
                return RedirectResult.Fail("SESSION_INFO_FAILED", ex.Message);
            }

            DesktopLog.RedirectInfo(sessionId, info.Origin ?? "", info.Status);

            // An unsignable status ends the run before the engine opens any dialog.
            var gateError = GateStatus(info.Status);
            if (gateError is not null)
            {
                DesktopLog.RedirectValidationFailed(sessionId, "SESSION_NOT_SIGNABLE");
                return RedirectResult.Fail("SESSION_NOT_SIGNABLE", gateError);
            }

            var result = await _engine.SignAsync(baseUrl!, sessionId, info, token).ConfigureAwait(false);
            DesktopLog.RedirectResult(sessionId, result.Success, result.Status, result.Error);
            return result;
        }
        catch (OperationCanceledException)
        {
            DesktopLog.RedirectCancelled(sessionId);
            return RedirectResult.Cancelled();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Returns a user-facing Turkish error string for a non-signable session status,
    /// or null when status is signable (pending/awaitingsignature).
    /// </summary>
    private static string? GateStatus(string? status)
    {
        // Status is trimmed and lowercased first: " AwaitingSignature " becomes
        // "awaitingsignature" and passes, while null becomes "" and gets the fallback message
        // quoting the original value.
        return (status ?? "").Trim().ToLowerInvariant() switch
        {
            "pending" or "awaitingsignature" => null,
            "signing" => "Bu oturum şu anda imzalanıyor. Lütfen bekleyin ya da tarayıcıya dönün.",
            "completed" => "Bu imza oturumu zaten tamamlanmış.",
            "expired" => "Bu imza oturumunun süresi dolmuş. İşlemi yeniden başlatın.",
            "cancelled" => "Bu imza oturumu iptal edilmiş.",
            _ => $"Oturum durumu imzalamaya uygun değil: '{status}'."
        };
    }
}
