/*
 * Runs the signing tab: files queue up in Items, the user picks a PKCS#11 card and one of its
 * certificates, and each queued file is signed as CAdES or PAdES, optionally timestamped, with the
 * output written next to the input and each result recorded in history. A TokenWatcher polls for
 * cards only while the tab is active and rebuilds Tokens on every change, while the refresh
 * command runs a full discovery. Opening the card, discovery and signing run in Task.Run, and
 * changes to bound collections or item fields made from there are posted to the Avalonia UI
 * thread. The async commands hold IsBusy for their duration.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalviRel.Abstractions;
using ZalviRel.Cades;
using ZalviRel.Desktop.Diagnostics;
using ZalviRel.Desktop.Services;
using ZalviRel.Pades;
using ZalviRel.Pkcs11;
using ZalviRel.Timestamping;

namespace ZalviRel.Desktop.ViewModels;

public partial class SignViewModel : ViewModelBase
{
    private readonly TokenDiscoveryService _tokenDiscovery;
    private readonly HistoryService _history;
    private readonly SettingsService _settings;

    /// <summary>Status bar güncellemesi için delegasyon.</summary>
    private readonly Action<string> _setStatus;

    /// <summary>
    /// Signing queue; AddFiles keeps paths unique ignoring case, and SignAllAsync processes every
    /// entry with the same card and certificate.
    /// </summary>
    public ObservableCollection<SignItem> Items { get; } = new();
    public ObservableCollection<TokenOption> Tokens { get; } = new();
    public ObservableCollection<CertOption> Certificates { get; } = new();

    /// <summary>
    /// Changing this clears Certificates through OnSelectedTokenChanged, so certificates must be
    /// loaded again after every new selection.
    /// </summary>
    [ObservableProperty] private TokenOption? _selectedToken;
    [ObservableProperty] private CertOption? _selectedCertificate;
    /// <summary>
    /// Needed by both LoadCertificatesAsync and SignAllAsync, which each open the card with it.
    /// </summary>
    [ObservableProperty] private string? _pin;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _tsaUrl;
    /// <summary>
    /// When true, SignAllAsync refuses to start without an active TSA in settings; toggling it also
    /// refreshes ActiveTsaDisplay.
    /// </summary>
    [ObservableProperty] private bool _addTimestamp;
    /// <summary>
    /// Affects only CAdES items, whose input is then treated as an existing .p7s to add a signature
    /// to; PAdES items are signed normally.
    /// </summary>
    [ObservableProperty] private bool _coSignMode;

    /// <summary>
    /// Callback that hands a signed output path to the verification tab.
    /// </summary>
    private readonly Action<string> _openVerify;
    private readonly TokenWatcher _tokenWatcher;

    /// <summary>
    /// The watcher is created and subscribed here but polls only after OnActivatedAsync starts it.
    /// </summary>
    public SignViewModel(
        TokenDiscoveryService discovery,
        HistoryService history,
        SettingsService settings,
        Action<string> setStatus,
        Action<string> openVerify)
    {
        _tokenDiscovery = discovery;
        _history = history;
        _settings = settings;
        _setStatus = setStatus;
        _openVerify = openVerify;
        _tsaUrl = settings.Current.DefaultTsaUrl;

        _tokenWatcher = new TokenWatcher(discovery);
        _tokenWatcher.Changed += OnTokensChanged;
    }

    /// <summary>
    /// Polls every 10 seconds while the tab is shown; OnDeactivatedAsync stops it so a hidden tab
    /// does no card I/O.
    /// </summary>
    public override Task OnActivatedAsync()
    {
        // Tab aktif → polling başlat.
        _tokenWatcher.Start(TimeSpan.FromSeconds(10));
        return Task.CompletedTask;
    }

    public override Task OnDeactivatedAsync()
    {
        _tokenWatcher.Stop();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Toolkit-generated hook that runs after SelectedToken is set, including the sets made by
    /// OnTokensChanged and RefreshTokensAsync.
    /// </summary>
    partial void OnSelectedTokenChanged(TokenOption? value)
    {
        // Kart değişti → önceki kartın sertifikaları geçersiz.
        Certificates.Clear();
        SelectedCertificate = null;
    }

    /// <summary>
    /// ActiveTsaDisplay has no backing field, so its change must be announced by hand.
    /// </summary>
    partial void OnAddTimestampChanged(bool value)
    {
        OnPropertyChanged(nameof(ActiveTsaDisplay));
    }

    /// <summary>
    /// e.Current is the full card list, not a delta. Selection rules: exactly one card is
    /// auto-selected; otherwise the previous card is matched by slot id and driver path, falling
    /// back to the first card; with no previous selection and several cards nothing is selected.
    /// With zero cards and a previous selection the result is null.
    /// </summary>
    private void OnTokensChanged(object? sender, TokenChangeEvent e)
    {
        // Listeyi tam güncelle — Tokens collection'ı taze sonuç ile re-build. Emptying the bound
        // list clears SelectedToken, so the selection is kept aside first.
        var previous = SelectedToken;
        Tokens.Clear();
        foreach (var t in e.Current)
        {
            Tokens.Add(new TokenOption(t));
        }

        // Tek token varsa otomatik seç, çoklu durumda seçim aynı kalsın.
        if (Tokens.Count == 1)
        {
            SelectedToken = Tokens[0];
        }
        else if (previous is not null)
        {
            // Seçimi yenile — slot/modül hâlâ listede mi?
            var refreshed = Tokens.FirstOrDefault(x =>
                x.Raw.Slot.SlotId == previous.Raw.Slot.SlotId &&
                x.Raw.DriverPath == previous.Raw.DriverPath);
            SelectedToken = refreshed ?? Tokens.FirstOrDefault();
        }

        if (e.IsFirstSnapshot) return; // İlk yükleme — sessiz kalsın.

        if (e.AddedKeys.Count > 0)
        {
            // Kullanıcı görsel olarak farkındalık kazansın.
            var labels = e.Current
                .Where(t => e.AddedKeys.Contains(t.DriverPath + "|" + (t.Slot.Token?.SerialNumber ?? t.Slot.Token?.Label ?? t.Slot.SlotId.ToString())))
                .Select(t => t.Slot.Token?.Label ?? "(etiketsiz)")
                .ToList();
            _setStatus($"Yeni kart algılandı: {string.Join(", ", labels)}");
        }
        else if (e.RemovedKeys.Count > 0)
        {
            _setStatus("Kart çıkarıldı.");
        }
    }

    /// <summary>
    /// Reads settings on every get, so a TSA changed in settings shows up the next time the binding
    /// refreshes.
    /// </summary>
    public string ActiveTsaDisplay
    {
        get
        {
            var active = _settings.GetActiveTsa();
            return active is null
                ? "Ayarlarda aktif TSA tanımlı değil."
                : $"Aktif TSA: {active.Name} — {active.Url}";
        }
    }

    [RelayCommand]
    private void AddFiles(IEnumerable<string> paths)
    {
        // The status reports the total queue length, not how many were added: with 2 queued and 3
        // picked, one already queued, it reads 4.
        foreach (var p in paths)
        {
            if (!File.Exists(p)) continue;
            if (Items.Any(i => string.Equals(i.Path, p, StringComparison.OrdinalIgnoreCase)))
                continue;
            Items.Add(SignItem.FromPath(p));
        }
        _setStatus($"{Items.Count} dosya sırada.");
    }

    [RelayCommand]
    private void Remove(SignItem item)
    {
        // Only drops the entry from the queue; any signed output already written stays on disk.
        Items.Remove(item);
    }

    [RelayCommand]
    private void ClearAll()
    {
        Items.Clear();
        _setStatus("Liste boş.");
    }

    [RelayCommand]
    private void OpenOutput(SignItem item)
    {
        FileActions.Open(item.OutputPath, _setStatus);
    }

    [RelayCommand]
    private void RevealOutput(SignItem item)
    {
        FileActions.RevealInFolder(item.OutputPath, _setStatus);
    }

    [RelayCommand]
    private void VerifyOutput(SignItem item)
    {
        // İmzalı çıktı varsa doğrulama sekmesine yolla.
        if (string.IsNullOrEmpty(item.OutputPath) || !File.Exists(item.OutputPath))
        {
            _setStatus("Doğrulanacak imzalı dosya bulunamadı.");
            return;
        }
        _openVerify(item.OutputPath);
    }

    [RelayCommand]
    private void ShowCertificate(CertOption? cert)
    {
        if (cert is null)
        {
            _setStatus("Sertifika seçin.");
            return;
        }
        // Checked before Show so non-Windows platforms get an explanatory message instead of a
        // generic failure.
        if (!CertificateViewer.IsSupported)
        {
            _setStatus("Sertifika görüntüleyici yalnız Windows'ta destekleniyor.");
            return;
        }
        if (!CertificateViewer.Show(cert.Certificate))
        {
            _setStatus("Sertifika görüntülenemedi.");
        }
    }

    [RelayCommand]
    private async Task RefreshTokensAsync()
    {
        // Unlike the watcher, a manual refresh does not keep the previous selection; the first
        // card found is selected at the end.
        IsBusy = true;
        _setStatus("Kartlar aranıyor...");
        try
        {
            // Combo'lar boşalmadan önce seçimi sıfırla.
            SelectedToken = null;
            SelectedCertificate = null;
            Tokens.Clear();
            Certificates.Clear();

            // Discovery runs off the UI thread, and the collections are touched only after the
            // await. Exceptions are not caught here, but IsBusy is still reset. The token watcher may
            // have filled the list meanwhile, so it is emptied again.
            var result = await Task.Run(() => _tokenDiscovery.DiscoverAllTokens(true));
            Tokens.Clear();
            foreach (var t in result.Tokens)
            {
                Tokens.Add(new TokenOption(t));
            }

            _setStatus(Tokens.Count == 0
                ? "Takılı kart yok."
                : $"{Tokens.Count} kart bulundu.");

            // Selecting a card clears Certificates again through OnSelectedTokenChanged, so
            // certificates need loading after a refresh.
            SelectedToken = Tokens.FirstOrDefault();
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task LoadCertificatesAsync()
    {
        // Both a card and a non-empty PIN are required before the card is opened.
        if (SelectedToken is null || string.IsNullOrEmpty(Pin))
        {
            _setStatus("Önce kart seçin ve PIN girin.");
            return;
        }
        IsBusy = true;
        _setStatus("Sertifikalar okunuyor...");
        try
        {
            Certificates.Clear();
            await Task.Run(() =>
            {
                // SelectedToken and Pin are read inside the background lambda, and the opened
                // token is disposed when the lambda ends; only certificates with a private key are
                // offered, since only those can sign.
                using var token = SelectedToken.Raw.Module.OpenToken(SelectedToken.Raw.Slot, Pin);
                foreach (var c in token.GetCertificates().Where(c => c.HasPrivateKey))
                {
                    // Thread-safe koleksiyon ekleme
                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        Certificates.Add(new CertOption(c.Certificate.Subject, c.Certificate.Thumbprint, c.Certificate));
                    });
                }
            });
            // Picks the first certificate loaded and reports the count.
            SelectedCertificate = Certificates.FirstOrDefault();
            _setStatus($"{Certificates.Count} sertifika yüklendi.");
        }
        catch (Exception ex)
        {
            // A wrong PIN or card error lands here; Certificates may still hold entries posted
            // before the failure.
            _setStatus("Hata: " + ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task SignAllAsync()
    {
        // Validation and TSA client construction happen before IsBusy is set, so these early
        // returns leave the UI idle.
        if (SelectedToken is null || string.IsNullOrEmpty(Pin))
        {
            _setStatus("Kart ve PIN gerekli.");
            return;
        }
        if (Items.Count == 0)
        {
            _setStatus("İmzalanacak dosya yok.");
            return;
        }

        // Zaman damgası TSA'sı — checkbox işaretliyse aktif TSA settings'ten.
        ITimestampClient? tsaClient = null;
        TimestampAuthorityConfig? tsa = null;
        if (AddTimestamp)
        {
            tsa = _settings.GetActiveTsa();
            if (tsa is null)
            {
                _setStatus("Zaman damgası istediniz ama ayarlarda aktif TSA yok.");
                return;
            }
            try
            {
                // Configuration errors from BuildTsaClient, such as a bad URL or user code, stop
                // the batch before the card is opened.
                tsaClient = BuildTsaClient(tsa);
            }
            catch (Exception ex)
            {
                _setStatus("TSA yapılandırma hatası: " + ex.Message);
                return;
            }
        }

        IsBusy = true;
        DesktopLog.SignQueueStart(Items.Count, string.Join(",", Items.Select(i => i.Format).Distinct()));
        try
        {
            var signed = await Task.Run(() =>
            {
                using var token = SelectedToken.Raw.Module.OpenToken(SelectedToken.Raw.Slot, Pin);
                // The card's keyed certificates are listed afresh here, so signing works even if
                // LoadCertificatesAsync was never run.
                var availableCerts = token.GetCertificates().Where(c => c.HasPrivateKey).ToList();
                if (availableCerts.Count == 0)
                {
                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                        _setStatus("Kartta özel anahtarlı sertifika bulunamadı."));
                    return false;
                }

                // The chosen certificate is matched by thumbprint; if it is no longer on the card,
                // or none was chosen, the first keyed certificate signs instead.
                var picked = SelectedCertificate is not null
                    ? availableCerts.FirstOrDefault(c => c.Certificate.Thumbprint == SelectedCertificate.Thumbprint)
                        ?? availableCerts[0]
                    : availableCerts[0];

                var pickedThumbprint = picked.Certificate.Thumbprint;

                // Makes the UI show the certificate actually used, filling the list first if it
                // was never loaded.
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    if (Certificates.Count == 0)
                    {
                        foreach (var c in availableCerts)
                            Certificates.Add(new CertOption(c.Certificate.Subject, c.Certificate.Thumbprint, c.Certificate));
                    }
                    SelectedCertificate = Certificates.FirstOrDefault(c => c.Thumbprint == pickedThumbprint)
                                         ?? Certificates.FirstOrDefault();
                });

                // One signer serves the whole batch, so every file carries the same signing
                // certificate.
                var signer = token.CreateSigner(picked);
                // Iterates a copy taken now, so files added or removed during the batch do not
                // change this run.
                foreach (var item in Items.ToList())
                {
                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                        item.Status = "İmzalanıyor...");
                    try
                    {
                        var elapsed = System.Diagnostics.Stopwatch.StartNew();
                        // The file length is read for the log; a file deleted after queueing
                        // throws here and is recorded as a failed item.
                        DesktopLog.SignFileStart(item.Path, new FileInfo(item.Path).Length);
                        var output = SignOne(item, signer, CoSignMode, tsaClient);
                        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                        {
                            item.Status = "✓ Tamam";
                            item.OutputPath = output;
                        });
                        // For example "Pades +T" or "Cades (co-sign)": only CAdES is co-signed, and
                        // a co-signature takes no timestamp.
                        var coSigned = CoSignMode && item.Format == SignFormat.Cades;
                        var fmtLabel = item.Format.ToString()
                                       + (coSigned ? " (co-sign)" : "")
                                       + (tsaClient is not null && !coSigned ? " +T" : "");
                        DesktopLog.SignFileDone(item.Path, elapsed.ElapsedMilliseconds, fmtLabel);
                        // Success entries carry the decorated format label and the output path;
                        // failure entries below use the plain format name and have no output.
                        _history.Add(new HistoryEntry
                        {
                            Timestamp = DateTime.UtcNow,
                            Format = fmtLabel,
                            InputPath = item.Path,
                            OutputPath = output,
                            SignerSubject = picked.Certificate.Subject,
                            SignerThumbprint = picked.Certificate.Thumbprint,
                            Success = true
                        });
                    }
                    catch (Exception ex)
                    {
                        // A failure marks only this item; the loop continues with the next file.
                        DesktopLog.SignFileFailed(item.Path, ex);
                        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                            item.Status = "✗ " + ex.Message);
                        _history.Add(new HistoryEntry
                        {
                            Timestamp = DateTime.UtcNow,
                            Format = item.Format.ToString(),
                            InputPath = item.Path,
                            SignerSubject = picked.Certificate.Subject,
                            SignerThumbprint = picked.Certificate.Thumbprint,
                            Success = false,
                            ErrorMessage = ex.Message
                        });
                    }
                }
                // True means the batch ran, not that every file succeeded; per-file outcomes are
                // in each item's Status and in history.
                return true;
            });
            // Without a keyed certificate nothing was signed, and its message stays.
            if (signed) _setStatus("İmzalama tamamlandı.");
        }
        catch (Exception ex)
        {
            // A wrong PIN or an unreachable card stops the batch before any item; it shows as status.
            foreach (var item in Items) DesktopLog.SignFileFailed(item.Path, ex);
            _setStatus("Hata: " + ex.Message);
        }
        finally
        {
            (tsaClient as IDisposable)?.Dispose();
            IsBusy = false;
        }
    }

    /// <summary>
    /// Aktif TSA konfigürasyonundan uygun scheme'e göre timestamp client'ı oluşturur.
    /// KamuSM scheme için KamuSmTimestampClient (sayısal kullanıcı kodu + parola).
    /// Diğerleri için HttpTimestampClient (opsiyonel user+pass).
    /// </summary>
    private static ITimestampClient BuildTsaClient(TimestampAuthorityConfig tsa)
    {
        // Every failure here throws InvalidOperationException, which SignAllAsync turns into a
        // status message.
        if (!Uri.TryCreate(tsa.Url, UriKind.Absolute, out var tsaUri))
        {
            throw new InvalidOperationException(
                $"TSA '{tsa.Name}' için geçersiz URL: {tsa.Url}");
        }

        if (string.Equals(tsa.Scheme, "KamuSM", StringComparison.OrdinalIgnoreCase))
        {
            // The KamuSM user code must parse as an int: "12345" passes, "abc" or an empty name
            // throws. A missing password also throws, and PolicyOid is passed unchanged.
            if (!int.TryParse(tsa.Username, out var code))
            {
                throw new InvalidOperationException(
                    $"KamuSM için kullanıcı kodu sayısal olmalı. Alınan: '{tsa.Username}'");
            }
            var password = tsa.GetPassword()
                ?? throw new InvalidOperationException("KamuSM için parola gerekli.");
            return new KamuSmTimestampClient(tsaUri, code, password, tsa.PolicyOid);
        }

        // For other schemes a blank PolicyOid becomes null, while the username and password are
        // passed as they are, possibly null.
        var opts = new TimestampClientOptions(tsaUri)
        {
            PolicyOid = string.IsNullOrWhiteSpace(tsa.PolicyOid) ? null : tsa.PolicyOid,
            Username = tsa.Username,
            Password = tsa.GetPassword()
        };
        return new HttpTimestampClient(opts);
    }

    /// <summary>
    /// Any format other than CAdES or PAdES throws NotSupportedException, which SignAllAsync
    /// records as a failed item.
    /// </summary>
    private static string SignOne(SignItem item, ISigner signer, bool coSign, ITimestampClient? tsa) => item.Format switch
    {
        // Co-sign modunda mevcut .p7s'e ek imza eklenir; zaman damgası uygulanmaz.
        SignFormat.Cades => coSign ? CoSignCades(item, signer) : SignCades(item, signer, tsa),
        SignFormat.Pades => SignPades(item, signer, tsa),
        _ => throw new NotSupportedException($"{item.Format} henüz masaüstünden desteklenmiyor.")
    };

    /// <summary>
    /// CAdES imza; TSA verilmişse zaman damgalı (CAdES-T). Çıktı: girdi + ".p7s".
    /// </summary>
    private static string SignCades(SignItem item, ISigner signer, ITimestampClient? tsa)
    {
        // The whole file is read into memory. The timestamped path is async but is waited on
        // synchronously because this already runs on the background thread.
        var content = File.ReadAllBytes(item.Path);
        byte[] pkcs7 = tsa is null
            ? new CadesSigner().Sign(content, signer)
            : new CadesTSigner(tsa).SignAsync(content, signer).GetAwaiter().GetResult();
        // For example report.docx becomes report.docx.p7s, and File.WriteAllBytes replaces any
        // existing file of that name.
        var output = item.Path + ".p7s";
        File.WriteAllBytes(output, pkcs7);
        return output;
    }

    /// <summary>
    /// Var olan bir .p7s'e ikinci sertifika ile co-sign. Input = mevcut .p7s;
    /// output = -cosigned.p7s.
    /// </summary>
    private static string CoSignCades(SignItem item, ISigner signer)
    {
        // In co-sign mode the queued file is itself the existing signature, not the signed
        // document.
        var existingPkcs7 = File.ReadAllBytes(item.Path);
        // Orijinal içerik ayrıca verilmez.
        byte[] combined = new CadesCoSigner().CoSign(existingPkcs7, signer, null);
        // For example contract.p7s becomes contract-cosigned.p7s in the same folder, so the input
        // signature is left as it was.
        var output = Path.Combine(
            Path.GetDirectoryName(item.Path) ?? ".",
            Path.GetFileNameWithoutExtension(item.Path) + "-cosigned.p7s");
        File.WriteAllBytes(output, combined);
        return output;
    }

    private static string SignPades(SignItem item, ISigner signer, ITimestampClient? tsa)
    {
        // For example, a.pdf becomes a-signed.pdf. The file is written only once signing has
        // succeeded, and then replaces any existing file of that name.
        var output = Path.Combine(
            Path.GetDirectoryName(item.Path) ?? ".",
            Path.GetFileNameWithoutExtension(item.Path) + "-signed.pdf");
        // The signed PDF is built fully in memory before being written, so the input stays open
        // for reading only.
        using var inStream = File.OpenRead(item.Path);
        using var outStream = new MemoryStream();
        // A null client yields an untimestamped signature; otherwise PadesSigner is given the
        // client for timestamping.
        var opts = new PadesSignerOptions { TimestampClient = tsa };
        new PadesSigner(opts).Sign(inStream, outStream, signer);
        File.WriteAllBytes(output, outStream.ToArray());
        return output;
    }
}
