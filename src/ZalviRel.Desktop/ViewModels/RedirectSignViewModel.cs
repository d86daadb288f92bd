/*
 * Runs a dialog that signs one server-side redirect session with a PKCS#11 token. The constructor
 * reads the session status and either leaves the dialog usable or blocks it with a message.
 * LoadTokensAsync fills the token list. SignAsync opens the chosen token with the PIN, picks a
 * certificate, asks the client for the data to sign, signs it and posts the signature back. The
 * observable fields marked for SignCommand re-evaluate CanSign whenever the token, PIN, busy or
 * interaction state changes. PINs go into the shared App.BridgePin cache, and Result completes
 * with the first outcome set by either SignAsync or Cancel.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalviRel.Desktop.Bridge;
using ZalviRel.Desktop.Services;
using ZalviRel.Pkcs11;

namespace ZalviRel.Desktop.ViewModels;

/// <summary>
/// Redirect-sign dialog. The runner activates the user's token
/// (<see cref="TokenDiscoveryService"/>), opens a PKCS#11 session and signs the hash the server
/// handed us, talking to the server through <see cref="RedirectSignClient"/>. Completion is
/// exposed as a task so the caller can wait on it while the dialog does the work.
/// </summary>
public sealed partial class RedirectSignViewModel : ObservableObject
{
    /// <summary>
    /// Null only in the error-state instance. Code that dereferences them with ! relies on
    /// CanInteract being false there, so LoadTokensAsync and SignCommand never reach them.
    /// </summary>
    private readonly TokenDiscoveryService? _discovery;
    private readonly RedirectSignClient? _client;
    private readonly string _sessionId;
    /// <summary>
    /// RunContinuationsAsynchronously keeps code awaiting Result from running inline inside the
    /// TrySetResult calls in SignAsync and Cancel.
    /// </summary>
    private readonly TaskCompletionSource<RedirectSignOutcome> _completion;

    public string DocumentTitle { get; }
    public string OriginLine { get; }
    /// <summary>
    /// The collections raise no change event for these derived flags, so every place that refills
    /// Tokens or Certificates calls OnPropertyChanged for the matching flag.
    /// </summary>
    public bool ShowTokenSelector => Tokens.Count > 1;
    public bool ShowCertSelector => Certificates.Count > 1;
    public Task<RedirectSignOutcome> Result => _completion.Task;

    public ObservableCollection<TokenOption> Tokens { get; } = new();
    public ObservableCollection<CertOption> Certificates { get; } = new();

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SignCommand))]
    private TokenOption? _selectedToken;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SignCommand))]
    private CertOption? _selectedCertificate;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SignCommand))]
    private string _pin = "";

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SignCommand))]
    private bool _isBusy;

    [ObservableProperty]
    private string _statusMessage = "";

    [ObservableProperty]
    private bool _rememberPin;

    [ObservableProperty]
    private string? _tokenSummary;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SignCommand))]
    private bool _canInteract = true; // false in the "session not waiting" dialogue state

    public RedirectSignViewModel(TokenDiscoveryService discovery, RedirectSignClient client,
                                 string sessionId, RedirectSessionInfoResult info)
    {
        _discovery = discovery;
        _client = client;
        _sessionId = sessionId;
        _completion = new TaskCompletionSource<RedirectSignOutcome>(TaskCreationOptions.RunContinuationsAsynchronously);

        ArgumentNullException.ThrowIfNull(info);
        OriginLine = string.IsNullOrWhiteSpace(info.Origin) ? "(bilinmeyen kaynak)" : info.Origin;
        var docName = string.IsNullOrWhiteSpace(info.DocumentName) ? "Belge" : info.DocumentName;
        DocumentTitle = $"{OriginLine} - {docName}";

        // The status is trimmed and lowercased before matching, so " Pending " matches "pending".
        // A null status becomes "" and falls to the default branch.
        switch ((info.Status ?? "").Trim().ToLowerInvariant())
        {
            case "pending":
            case "awaitingsignature":
                StatusMessage = "PIN gir, ardından İmzala.";
                break;
            case "signing":
                BlockInteraction("Bu oturum şu anda imzalanıyor. Lütfen bekleyin ya da tarayıcıya dönün.");
                break;
            case "completed":
                BlockInteraction("Bu imza oturumu zaten tamamlanmış. Tarayıcıya dönebilirsiniz.");
                break;
            case "expired":
                BlockInteraction("Bu imza oturumunun süresi dolmuş. Lütfen işlemi yeniden başlatın.");
                break;
            case "cancelled":
                BlockInteraction("Bu imza oturumu iptal edilmiş.");
                break;
            // Any unrecognised status blocks signing rather than letting the user try.
            default:
                BlockInteraction($"Oturum durumu beklenmeyen: '{info.Status}'. İmzalama yapılamıyor.");
                break;
        }
    }

    // ----- error-state factory -----
    public static RedirectSignViewModel ForError(string message) => new(message);

    /// <summary>
    /// Has no discovery, client or session id and starts blocked, so LoadTokensAsync returns at
    /// once and SignCommand stays disabled. Result stays pending until Cancel is called.
    /// </summary>
    private RedirectSignViewModel(string errorMessage)
    {
        _discovery = null;
        _client = null;
        _sessionId = "";
        _completion = new TaskCompletionSource<RedirectSignOutcome>(TaskCreationOptions.RunContinuationsAsynchronously);
        OriginLine = "";
        DocumentTitle = "İmza isteği";
        BlockInteraction(errorMessage);
    }

    private void BlockInteraction(string message)
    {
        CanInteract = false;
        StatusMessage = message;
    }

    public async Task LoadTokensAsync()
    {
        if (!CanInteract) return; // blocked state: nothing to load
        IsBusy = true;
        StatusMessage = "Kartlar taranıyor…";
        try
        {
            // invalidateCache forces a fresh scan on each load. The scan runs on the thread pool
            // because it blocks.
            var result = await Task.Run(() => _discovery!.DiscoverAllTokens(invalidateCache: true));
            Tokens.Clear();
            foreach (var t in result.Tokens) Tokens.Add(new TokenOption(t));
            OnPropertyChanged(nameof(ShowTokenSelector));
            // Setting SelectedToken runs OnSelectedTokenChanged, but the generated setter skips
            // that hook when the value is unchanged (for example null to null when no token is
            // found). The two calls below therefore repeat the summary and autofill steps.
            SelectedToken = Tokens.FirstOrDefault();
            UpdateTokenSummary();
            TryAutofillFromCache();
            // With exactly one token, the message depends on whether the autofill just restored a
            // cached PIN.
            StatusMessage = Tokens.Count switch
            {
                0 => "Hiç kart bulunamadı. Kartı yerleştir ve tekrar dene.",
                1 => string.IsNullOrEmpty(Pin) ? "PIN gir, ardından İmzala." : "PIN hatırlandı. İmzala'ya basabilirsin.",
                _ => "Birden fazla kart bulundu. Bir kart seç, PIN gir.",
            };
        }
        catch (Exception ex)
        {
            StatusMessage = "Kart taraması başarısız: " + ex.Message;
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Certificates found on the previous token don't apply to the new one, so the list is cleared.
    /// The PIN is reset and then refilled only if the new token has a cached entry.
    /// </summary>
    partial void OnSelectedTokenChanged(TokenOption? value)
    {
        Certificates.Clear();
        SelectedCertificate = null;
        OnPropertyChanged(nameof(ShowCertSelector));
        UpdateTokenSummary();
        Pin = "";
        RememberPin = false;
        TryAutofillFromCache();
    }

    private void UpdateTokenSummary()
    {
        // With a label, this gives "label · driver · serial", or drops the serial part when it is
        // empty. Without a label, it gives "driver · slot N".
        if (SelectedToken == null) { TokenSummary = null; return; }
        var slot = SelectedToken.Raw.Slot;
        var label = slot.Token?.Label?.Trim();
        var serial = slot.Token?.SerialNumber?.Trim();
        var driver = SelectedToken.Raw.DriverName;
        TokenSummary = string.IsNullOrEmpty(label)
            ? $"{driver}  ·  slot {slot.SlotId}"
            : $"{label}  ·  {driver}" + (string.IsNullOrEmpty(serial) ? "" : "  ·  " + serial);
    }

    /// <summary>
    /// The cache key combines driver path, slot id and token serial, so two tokens differing in any
    /// of these keep separate PINs.
    /// </summary>
    private string? CurrentTokenCacheKey()
    {
        if (SelectedToken == null) return null;
        return BridgePinCache.BuildKey(
            SelectedToken.Raw.DriverPath,
            SelectedToken.Raw.Slot.SlotId,
            SelectedToken.Raw.Slot.Token?.SerialNumber);
    }

    private void TryAutofillFromCache()
    {
        var key = CurrentTokenCacheKey();
        if (key is null) return;
        if (App.BridgePin.TryGet(key, out var cached))
        {
            // Turning RememberPin on means a later successful sign keeps the PIN instead of
            // evicting it.
            Pin = cached;
            RememberPin = true;
        }
    }

    [RelayCommand(CanExecute = nameof(CanSign))]
    private async Task SignAsync()
    {
        if (SelectedToken == null) { StatusMessage = "Kart bulunamadı."; return; }
        if (string.IsNullOrEmpty(Pin)) { StatusMessage = "PIN gerekli."; return; }

        IsBusy = true;
        StatusMessage = "Sertifikalar yükleniyor…";
        try
        {
            // PIN and chosen thumbprint are read on the UI thread before the background work,
            // which then ignores later edits to them.
            var capturedPin = Pin;
            var preselected = SelectedCertificate?.Thumbprint;
            // PKCS#11 sign + HTTP are blocking — keep them off the UI thread.
            var (certs, outcome, target) = await Task.Run(async () =>
            {
                using var token = SelectedToken.Raw.Module.OpenToken(SelectedToken.Raw.Slot, capturedPin);
                // Only certificates with a private key on the token can sign, so the others are
                // dropped.
                var certList = token.GetCertificates().Where(c => c.HasPrivateKey).ToList();
                if (certList.Count == 0) return (new List<CertOption>(), (RedirectSignOutcome?)null, (CertOption?)null);

                var options = certList.Select(c => new CertOption(
                    c.Certificate.Subject, c.Certificate.Thumbprint, c.Certificate)).ToList();

                // With several certificates and no earlier choice, the task returns the list
                // without signing so the user can pick one and press Sign again.
                if (options.Count > 1 && string.IsNullOrEmpty(preselected))
                    return (options, (RedirectSignOutcome?)null, (CertOption?)null);

                // A stored thumbprint that no longer matches falls back to the first certificate,
                // as does the single-certificate case.
                var chosen = preselected is not null
                    ? options.FirstOrDefault(c => c.Thumbprint == preselected) ?? options[0]
                    : options[0];
                var pkcs11 = certList.First(c => c.Certificate.Thumbprint == chosen.Thumbprint);
                var signer = token.CreateSigner(pkcs11);
                // The order is fixed: Prepare sends the certificate bytes and returns the data and
                // hash algorithm, the token signs that data, and Complete submits the signature.
                // The token session stays open until Complete finishes because of the using
                // declaration.
                var prepare = await _client!.PrepareAsync(_sessionId, signer.Certificate.RawData).ConfigureAwait(false);
                var signature = signer.Sign(prepare.DataToSign, MapAlgorithm(prepare.Algorithm));
                var complete = await _client.CompleteAsync(_sessionId, signature).ConfigureAwait(false);
                return (options,
                        RedirectSignOutcome.Completed(chosen.Subject, chosen.Thumbprint, complete.SuccessRedirectUrl),
                        (CertOption?)chosen);
            });

            // The early returns below reset IsBusy themselves because there is no finally block.
            if (outcome is null && certs.Count > 1)
            {
                Certificates.Clear();
                foreach (var c in certs) Certificates.Add(c);
                OnPropertyChanged(nameof(ShowCertSelector));
                SelectedCertificate = null;
                IsBusy = false;
                StatusMessage = $"{certs.Count} sertifika bulundu. Birini seç ve tekrar İmzala'ya bas.";
                return;
            }
            if (certs.Count == 0) { StatusMessage = "Kartta özel anahtarlı sertifika yok."; IsBusy = false; return; }

            // Success: cache or evict the PIN.
            if (RememberPin)
            {
                var key = CurrentTokenCacheKey();
                // Only a successful sign stores the PIN, and only when RememberPin is on.
                if (key is not null) App.BridgePin.Set(key, capturedPin);
            }
            else
            {
                var key = CurrentTokenCacheKey();
                // A success with RememberPin off evicts any PIN cached earlier for this token.
                if (key is not null) App.BridgePin.Remove(key);
            }

            // When one certificate was used without a prompt, the list is still empty. Adding the
            // target keeps SelectedCertificate among the Certificates items.
            if (Certificates.Count == 0 && target is not null) Certificates.Add(target);
            SelectedCertificate = target;
            StatusMessage = "İmza tamamlandı. Tarayıcıya dönebilirsiniz.";
            // outcome is non-null here because both paths that return null left the method above:
            // no certificates, or several with no choice.
            _completion.TrySetResult(outcome!);
        }
        catch (RedirectSignClientException ex)
        {
            // Client errors leave the PIN cache untouched, unlike the general failure path below.
            StatusMessage = ex.Message;
            IsBusy = false;
        }
        catch (Exception ex)
        {
            // Clear the cache so a retry starts fresh.
            var key = CurrentTokenCacheKey();
            if (key is not null) App.BridgePin.Remove(key);
            StatusMessage = "İmza başarısız: " + ex.Message;
            IsBusy = false;
        }
    }

    /// <summary>
    /// Signing needs an interactive session, a token, a non-empty PIN and no operation in progress.
    /// </summary>
    private bool CanSign() =>
        CanInteract && SelectedToken != null && !string.IsNullOrEmpty(Pin) && !IsBusy;

    /// <summary>
    /// TrySetResult does nothing once Result has completed, so a Cancel after a successful sign
    /// leaves the Completed outcome in place.
    /// </summary>
    public void Cancel() => _completion.TrySetResult(RedirectSignOutcome.Cancelled());

    /// <summary>
    /// The name is trimmed and uppercased first, so "sha-384" maps to SHA384. Null, empty or
    /// unknown names fall back to SHA256.
    /// </summary>
    internal static HashAlgorithmName MapAlgorithm(string? algorithm) => (algorithm ?? "").Trim().ToUpperInvariant() switch
    {
        "SHA384" or "SHA-384" => HashAlgorithmName.SHA384,
        "SHA512" or "SHA-512" => HashAlgorithmName.SHA512,
        _ => HashAlgorithmName.SHA256,
    };
}
