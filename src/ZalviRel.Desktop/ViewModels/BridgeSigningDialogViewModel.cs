/*
 * Backs the modal dialog that answers a signing request described by a SignIntent. The constructor
 * formats the origin, format, size and a printable content preview, and flags unsupported formats
 * or a missing TSA. LoadTokensAsync scans for tokens and picks the first one, which also fills a
 * cached PIN for it from App.BridgePin. Signing opens the token off the UI thread and lists
 * certificates that have private keys. With several certificates and none chosen, the first press
 * only fills the list and a second press signs. The outcome reaches the caller through Result,
 * which only the first of a successful signing or Cancel completes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalviRel.Desktop.Bridge;
using ZalviRel.Desktop.Services;
using ZalviRel.Pkcs11;

namespace ZalviRel.Desktop.ViewModels;

/// <summary>
/// İmza ayrıcalıklı sayfa tarafından istenince gösterilen modal diyalog.
/// Kullanıcı kartı seçer, PIN'i girer, OK / İptal der. Diyalog sonucu
/// <see cref="BridgeSigningOutcome"/> olarak dönülür.
/// </summary>
public sealed partial class BridgeSigningDialogViewModel : ObservableObject
{
    private readonly TokenDiscoveryService _discovery;
    private readonly SettingsService _settings;
    private readonly SignIntent _intent;
    private readonly TaskCompletionSource<BridgeSigningOutcome> _completion;

    [ObservableProperty] private TokenOption? _selectedToken;
    [ObservableProperty] private CertOption? _selectedCertificate;
    [ObservableProperty] private string _pin = "";
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _statusMessage = "";
    [ObservableProperty] private bool _rememberPin;

    /// <summary>Seçili kartın özet satırı (etiket, sürücü, seri numarası).</summary>
    [ObservableProperty] private string? _tokenSummary;

    public BridgeSigningDialogViewModel(
        TokenDiscoveryService discovery,
        SettingsService settings,
        SignIntent intent)
    {
        _discovery = discovery;
        _settings = settings;
        _intent = intent;
        // RunContinuationsAsynchronously stops code awaiting Result from running inline inside
        // TrySetResult, so the dialog's own command handler finishes first.
        _completion = new TaskCompletionSource<BridgeSigningOutcome>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        // An empty or null origin is shown as a local-client placeholder.
        OriginLine = string.IsNullOrEmpty(intent.Origin) ? "(yerel istemci)" : intent.Origin;
        FormatLine = intent.Format;
        var bytes = intent.ContentLengthBytes;
        // A negative length means the size could not be resolved. For example, 512 gives "512 B",
        // 1536 gives "1.5 KB" and 3145728 gives "3 MB".
        SizeLine = bytes < 0 ? "Boyut: çözümlenemedi"
                  : bytes < 1024 ? $"{bytes} B"
                  : bytes < 1024 * 1024 ? $"{bytes / 1024.0:0.#} KB"
                  : $"{bytes / 1024.0 / 1024.0:0.##} MB";

        ContentPreview = BuildPreview(intent.ContentBase64);

        // These messages only warn. CanSign and SignAsync check the same conditions again before
        // any signing happens.
        if (!BridgeSigningPipeline.IsKnownFormat(intent.Format))
        {
            StatusMessage = "Desteklenmeyen biçim: " + intent.Format;
        }
        else if (RequiresTimestamp(intent.Format) && _settings.GetActiveTsa() == null)
        {
            StatusMessage = intent.Format.ToUpperInvariant()
                + " için Settings'te aktif TSA gerekli.";
        }
    }

    /// <summary>Metadata satırları — XAML içinden bağlanır.</summary>
    public string OriginLine { get; }
    public string FormatLine { get; }
    public string SizeLine { get; }
    public string ContentPreview { get; }

    public ObservableCollection<TokenOption> Tokens { get; } = new();
    public ObservableCollection<CertOption> Certificates { get; } = new();

    public bool ShowTokenSelector => Tokens.Count > 1;
    public bool ShowCertSelector => Certificates.Count > 1;

    /// <summary>Diyalog kapandığında bu task tamamlanır.</summary>
    public Task<BridgeSigningOutcome> Result => _completion.Task;

    /// <summary>
    /// Only "cades-t" needs a timestamp, compared after trimming and ignoring case. A null format
    /// counts as empty and returns false.
    /// </summary>
    private static bool RequiresTimestamp(string format)
        => string.Equals((format ?? "").Trim(), "cades-t",
                         StringComparison.OrdinalIgnoreCase);

    private static string BuildPreview(string base64)
    {
        try
        {
            var bytes = Convert.FromBase64String(base64);
            // At most the first 256 decoded bytes are shown. Printable ASCII, tab, CR and LF are
            // kept and every other byte becomes a middle dot. A 300-byte input gives 256
            // characters plus " …". Invalid or null base64 falls into the catch and returns the
            // placeholder text.
            var sample = bytes.AsSpan(0, Math.Min(bytes.Length, 256));
            var sb = new StringBuilder(sample.Length);
            foreach (var b in sample)
            {
                var printable = (b >= 32 && b < 127) || b == '\n' || b == '\r' || b == '\t';
                sb.Append(printable ? (char)b : '·');
            }
            if (bytes.Length > sample.Length) sb.Append(" …");
            return sb.ToString();
        }
        catch
        {
            return "(önizleme oluşturulamadı)";
        }
    }

    public async Task LoadTokensAsync()
    {
        IsBusy = true;
        StatusMessage = "Kartlar taranıyor…";
        try
        {
            // invalidateCache forces a fresh scan. Task.Run keeps the slow scan off the UI thread.
            var discovery = await Task.Run(() => _discovery.DiscoverAllTokens(invalidateCache: true));
            Tokens.Clear();
            foreach (var t in discovery.Tokens) Tokens.Add(new TokenOption(t));
            // ShowTokenSelector is computed from Tokens.Count, so bindings learn of the change
            // only through this explicit notification.
            OnPropertyChanged(nameof(ShowTokenSelector));

            // If the first token equals the current selection, for example null on a second empty
            // scan, the generated setter raises no change. The explicit summary and autofill calls
            // after it still run.
            SelectedToken = Tokens.FirstOrDefault();
            UpdateTokenSummary();
            TryAutofillFromCache();
            // With exactly one token, the message depends on whether the autofill step already
            // filled the PIN.
            StatusMessage = Tokens.Count switch
            {
                0 => "Hiç kart bulunamadı. Kartı yerleştir ve sayfayı tekrar aç.",
                1 => string.IsNullOrEmpty(Pin) ? "PIN gir, ardından İmzala." : "PIN hatırlandı. İmzala'ya basabilirsin.",
                _ => "Birden fazla kart bulundu. Bir kart seç, PIN gir.",
            };
        }
        catch (Exception ex)
        {
            StatusMessage = "Kart taraması başarısız: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void UpdateTokenSummary()
    {
        // With label "A", driver "D" and serial "7", the summary is "A · D · 7". Without a label
        // it falls back to "D · slot N".
        if (SelectedToken == null) { TokenSummary = null; return; }
        var slot = SelectedToken.Raw.Slot;
        var label = slot.Token?.Label?.Trim();
        var serial = slot.Token?.SerialNumber?.Trim();
        var driver = SelectedToken.Raw.DriverName;
        TokenSummary = string.IsNullOrEmpty(label)
            ? $"{driver}  ·  slot {slot.SlotId}"
            : $"{label}  ·  {driver}{(string.IsNullOrEmpty(serial) ? "" : "  ·  " + serial)}";
    }

    /// <summary>
    /// Şu an seçili token için session-cache anahtarı. Token seçili değilse null.
    /// </summary>
    private string? CurrentTokenCacheKey()
    {
        if (SelectedToken == null) return null;
        // The cache key combines the driver path, slot id and token serial. The serial may be
        // null.
        return BridgePinCache.BuildKey(
            SelectedToken.Raw.DriverPath,
            SelectedToken.Raw.Slot.SlotId,
            SelectedToken.Raw.Slot.Token?.SerialNumber);
    }

    /// <summary>
    /// Cache'te PIN varsa diyaloğu açtığında PIN'i otomatik doldur. Cache miss
    /// ya da TTL geçmiş → kullanıcı normal akışla PIN girer.
    /// </summary>
    private void TryAutofillFromCache()
    {
        var key = CurrentTokenCacheKey();
        if (key == null) return;
        // A cache hit also sets RememberPin, so a later successful signing stores the PIN again
        // instead of removing it.
        if (App.BridgePin.TryGet(key, out var cachedPin))
        {
            Pin = cachedPin!;
            RememberPin = true;
        }
    }

    /// <summary>
    /// Switching tokens drops the certificate list and the typed PIN, so one token's PIN is never
    /// sent to another. The new token's cached PIN, if any, is filled afterwards.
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
        SignCommand.NotifyCanExecuteChanged();
    }

    partial void OnSelectedCertificateChanged(CertOption? value)
    {
        SignCommand.NotifyCanExecuteChanged();
    }

    partial void OnPinChanged(string value)
    {
        SignCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsBusyChanged(bool value)
    {
        SignCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanSign))]
    private async Task SignAsync()
    {
        // These guards repeat part of CanSign and give a message for each failing condition.
        if (SelectedToken is null) { StatusMessage = "Kart bulunamadı."; return; }
        if (string.IsNullOrEmpty(Pin)) { StatusMessage = "PIN gerekli."; return; }
        if (!BridgeSigningPipeline.IsKnownFormat(_intent.Format))
        {
            StatusMessage = "Desteklenmeyen biçim: " + _intent.Format;
            return;
        }

        // TSA gerekli mi?
        Timestamping.ITimestampClient? tsaClient = null;
        if (RequiresTimestamp(_intent.Format))
        {
            var tsa = _settings.GetActiveTsa();
            if (tsa is null)
            {
                StatusMessage = _intent.Format.ToUpperInvariant() + " için Settings'te aktif TSA gerekli.";
                return;
            }
            try { tsaClient = BuildTsaClient(tsa); }
            catch (Exception ex)
            {
                StatusMessage = "TSA yapılandırma hatası: " + ex.Message;
                return;
            }
        }

        IsBusy = true;
        StatusMessage = "Sertifikalar yükleniyor…";

        try
        {
            // The decode sits inside the try so that invalid base64 lands in the FormatException
            // handler.
            var contentBytes = Convert.FromBase64String(_intent.ContentBase64);
            // The PIN and chosen thumbprint are read on the UI thread before the background work
            // starts.
            var capturedPin = Pin;
            var preselected = SelectedCertificate?.Thumbprint;

            // 1) Sertifikaları çek
            var (certs, sig, target) = await Task.Run(async () =>
            {
                // The token session is disposed when the lambda ends, so the signature must be
                // produced inside it.
                using var token = SelectedToken!.Raw.Module.OpenToken(SelectedToken.Raw.Slot, capturedPin);
                var certList = token.GetCertificates().Where(c => c.HasPrivateKey).ToList();
                if (certList.Count == 0) return (new List<CertOption>(), (byte[]?)null, (CertOption?)null);

                var opts = certList.Select(c => new CertOption(c.Certificate.Subject, c.Certificate.Thumbprint, c.Certificate)).ToList();
                // The first press with several certificates and no choice returns the list without
                // signing, which leaves sig null.
                if (opts.Count > 1 && string.IsNullOrEmpty(preselected))
                    return (opts, null, null);

                // A single certificate is used directly. Otherwise the preselected thumbprint is
                // matched, with the first certificate as the fallback.
                var chosen = opts.Count == 1 ? opts[0]
                      : opts.FirstOrDefault(c => c.Thumbprint == preselected) ?? opts[0];
                var pkcs11 = certList.First(c => c.Certificate.Thumbprint == chosen.Thumbprint);
                var signer = token.CreateSigner(pkcs11);
                var signed = await BridgeSigningPipeline.SignAsync(
                    contentBytes, _intent.Format, signer, tsaClient, _intent.DocumentUri);
                return (opts, signed, chosen);
            });

            // 2) Birden fazla sertifika → UI'da seçtir
            if (sig is null && certs.Count > 1)
            {
                Certificates.Clear();
                foreach (var c in certs) Certificates.Add(c);
                OnPropertyChanged(nameof(ShowCertSelector));
                // Clearing the selection forces an explicit pick before the next attempt.
                SelectedCertificate = null;
                IsBusy = false;
                StatusMessage = $"{certs.Count} sertifika bulundu. Birini seç ve tekrar İmzala'ya bas.";
                return;
            }
            if (certs.Count == 0)
            {
                StatusMessage = "Kartta özel anahtarlı sertifika yok.";
                IsBusy = false;
                return;
            }

            // 3) PIN'i cache'e yaz/sil ve sonucu teslim et
            if (RememberPin)
            {
                var key = CurrentTokenCacheKey();
                if (key != null) App.BridgePin.Set(key, capturedPin);
            }
            else
            {
                var key = CurrentTokenCacheKey();
                if (key != null) App.BridgePin.Remove(key);
            }

            // On the single-certificate path the list was never filled, so the signer is added to
            // make the selection visible.
            if (Certificates.Count == 0 && target != null) Certificates.Add(target);
            SelectedCertificate = target;

            // Here sig is non-null, because only the pick branch and the no-certificate branch
            // return null and both have already returned. IsBusy stays set, so the sign command
            // remains disabled after delivery.
            var resultBase64 = Convert.ToBase64String(sig!);
            _completion.TrySetResult(BridgeSigningOutcome.Signed(
                resultBase64, target!.Subject, target.Thumbprint));
        }
        catch (FormatException)
        {
            StatusMessage = "İçerik geçersiz base64.";
            IsBusy = false;
        }
        catch (Exception ex)
        {
            // Yanlış PIN, kart çıktı vs. — cache'teki PIN artık geçersiz; sil.
            var key = CurrentTokenCacheKey();
            if (key != null) App.BridgePin.Remove(key);
            StatusMessage = "İmza başarısız: " + ex.Message;
            IsBusy = false;
        }
        finally
        {
            (tsaClient as IDisposable)?.Dispose();
        }
    }

    /// <summary>
    /// A certificate is not required here, because SignAsync resolves or requests one itself.
    /// </summary>
    private bool CanSign()
        => SelectedToken is not null
           && !string.IsNullOrEmpty(Pin)
           && !IsBusy
           && (!RequiresTimestamp(_intent.Format) || _settings.GetActiveTsa() is not null);

    private static Timestamping.ITimestampClient BuildTsaClient(TimestampAuthorityConfig tsa)
    {
        // The TSA URL must be absolute, or configuration fails before any network use.
        if (!Uri.TryCreate(tsa.Url, UriKind.Absolute, out var uri))
            throw new InvalidOperationException($"TSA '{tsa.Name}' için geçersiz URL: {tsa.Url}");
        // The KamuSM scheme needs a numeric user code and a password. Every other scheme uses the
        // generic HTTP client, with a blank policy treated as none.
        if (string.Equals(tsa.Scheme, "KamuSM", StringComparison.OrdinalIgnoreCase))
        {
            if (!int.TryParse(tsa.Username, out var userCode))
                throw new InvalidOperationException(
                    $"KamuSM için kullanıcı kodu sayısal olmalı. Alınan: '{tsa.Username}'");
            var pass = tsa.GetPassword()
                ?? throw new InvalidOperationException("KamuSM için parola gerekli.");
            return new Timestamping.KamuSmTimestampClient(uri, userCode, pass, tsa.PolicyOid);
        }
        return new Timestamping.HttpTimestampClient(new Timestamping.TimestampClientOptions(uri)
        {
            PolicyOid = string.IsNullOrWhiteSpace(tsa.PolicyOid) ? null : tsa.PolicyOid,
            Username = tsa.Username,
            Password = tsa.GetPassword(),
        });
    }

    /// <summary>Kullanıcı iptal etti.</summary>
    public void Cancel()
    {
        // TrySetResult is a no-op if signing already completed the task, so a late cancel cannot
        // replace a signed outcome.
        _completion.TrySetResult(BridgeSigningOutcome.Cancelled());
    }
}
