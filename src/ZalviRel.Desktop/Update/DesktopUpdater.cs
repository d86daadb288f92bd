/*
 * Finds, downloads and stages application updates through a Velopack UpdateManager, then applies
 * them on request or at exit. A background thread and the manual menu command both go through
 * CheckAndDownload, where a NonReentrantGate lets only one check run at a time. A finished
 * download is stored in _pending under _sync and announced through _onUpdateReady. Both apply
 * paths read _pending and refuse while _isBusy reports work in progress. With no installed
 * manager, every public entry point does nothing or only posts a status message.
 */
using Velopack;
using Velopack.Sources;
using ZalviRel.Desktop.Diagnostics;

namespace ZalviRel.Desktop.Update;

/// <summary>
/// Otomatik güncelleme.
/// </summary>
/// <remarks>
/// - Feed: <see cref="DefaultFeedUrl"/> (<c>ZALVIREL_UPDATE_FEED</c>
///   ile değiştirilebilir). Delta→tam indirme politikası Velopack'e devredilir.
/// - Arka plan denetimi ilk 30 sn sonra, sonra 5 saatte bir — indirme kullanıcı
///   akışını kesmesin diye gecikmeli.
/// - Kurulum yalnız masaüstü kullanıcı akışı <b>boştayken</b> ve kullanıcı
///   <b>açıkça</b> onaylayınca uygulanır (<c>ApplyUpdatesAndRestart</c>).
/// </remarks>
internal sealed class DesktopUpdater
{
    public const string DefaultFeedUrl = "https://updates.example/downloads/desktop";

    /// <summary>
    /// Guards only _pending and is separate from the run gate, so the apply methods and
    /// pending-version getters can read the staged update while a check is running.
    /// </summary>
    private readonly object _sync = new();
    private readonly NonReentrantGate _runGate = new();
    private readonly UpdateManager? _mgr;
    private readonly Func<bool> _isBusy;
    private readonly Action<string> _onUpdateReady;
    private readonly Action<string> _onStatus;
    private readonly Action<int>? _onProgress;
    /// <summary>
    /// Assigned only after a completed download; while it is set, later checks skip the network and
    /// just re-announce this version.
    /// </summary>
    private UpdateInfo? _pending;

    public DesktopUpdater(
        Func<bool> isBusy,
        Action<string> onUpdateReady,
        Action<string> onStatus,
        Action<int>? onProgress = null)
    {
        _isBusy = isBusy;
        _onUpdateReady = onUpdateReady;
        _onStatus = onStatus;
        _onProgress = onProgress;
        FeedUrl = Environment.GetEnvironmentVariable("ZALVIREL_UPDATE_FEED") ?? DefaultFeedUrl;
        // Velopack paketlenmiş/kurulu kabuk dışında UpdateManager yaratamaz
        // (dotnet run, çözümlenebilir yerel feed yolu olmayan testler) — bu
        // ortamlarda güncelleme inert kalır, uygulama çalışmaya devam eder.
        UpdateManager? mgr = null;
        try
        {
            mgr = new UpdateManager(FeedUrl);
            // Release build in a non-installed location: the manager comes up
            // but every check / download / apply would throw a raw NotInstalled
            // error. Stay inert exactly like the "cannot construct" case above.
            if (!mgr.IsInstalled)
                mgr = null;
        }
        catch { }
        // Either a usable installed manager or null; IsActive and every entry point depend on this
        // single field.
        _mgr = mgr;
    }

    public string FeedUrl { get; }

    /// <summary>Otomatik güncelleme bu kurulumda etkin mi? (geliştirme ağacında hayır)</summary>
    public bool IsActive => _mgr is not null;

    public bool HasPendingUpdate { get { lock (_sync) return _pending is not null; } }
    public string? PendingVersion { get { lock (_sync) return _pending?.TargetFullRelease.Version.ToString(); } }

    public void Start()
    {
        if (_mgr is null)
            return; // paketlenmemiş geliştirme ortamı — güncelleme yok
        // A background thread, so the endless loop never keeps the process alive at shutdown.
        var thread = new Thread(Loop) { IsBackground = true, Name = "zalvirel-desktop-velopack" };
        thread.Start();
    }

    private void Loop()
    {
        // Setting ZALVIREL_UPDATE_NOW to exactly "1" shortens the first wait from 30 to 3 seconds;
        // any other value keeps 30.
        Thread.Sleep(Environment.GetEnvironmentVariable("ZALVIREL_UPDATE_NOW") == "1"
            ? TimeSpan.FromSeconds(3)
            : TimeSpan.FromSeconds(30));
        while (true)
        {
            // Every failure is logged and swallowed here, so one bad check cannot end the loop;
            // the next attempt comes five hours later.
            try { CheckAndDownload(silent: true); }
            catch (Exception ex) { DesktopLog.UpdateError("background check", ex); /* sessiz geç */ }
            Thread.Sleep(TimeSpan.FromHours(5));
        }
    }

    /// <summary>Kullanıcı "Şimdi kontrol et" dediğinde (masaüstü menüsü).</summary>
    public void CheckNow()
    {
        if (_mgr is null)
        {
            _onStatus("Otomatik güncelleme bu kurulum için kullanılamıyor.");
            return;
        }
        // Runs on the thread pool so the menu handler returns at once; the task is discarded, so
        // failures reach the user only through the catch's status message.
        _ = Task.Run(() =>
        {
            try { CheckAndDownload(silent: false); }
            catch (Exception ex) { DesktopLog.UpdateError("manual check", ex); _onStatus("Güncelleme denetimi başarısız: " + ex.Message); }
        });
    }

    private void CheckAndDownload(bool silent)
    {
        if (_mgr is null)
            return;
        // TryRun returns false without running the body when another check holds the gate; only a
        // manual check tells the user it was dropped.
        var entered = _runGate.TryRun(() => CheckAndDownloadCore(silent));
        if (!entered)
        {
            DesktopLog.UpdateCheckSkippedBusy(manual: !silent);
            if (!silent)
                _onStatus("Güncelleme denetimi şu anda sürüyor; lütfen bekleyin.");
        }
    }

    private void CheckAndDownloadCore(bool silent)
    {
        if (_mgr is null)
            return;

        // Denetimin kendisi update-start ile başlar (arka plan denetimi de
        // burada sayılır).
        DesktopLog.UpdateCheckStart(manual: !silent);

        // A staged update short-circuits the check: the ready version is announced again and
        // nothing is downloaded twice.
        lock (_sync)
        {
            if (_pending is not null)
            {
                _onUpdateReady(_pending.TargetFullRelease.Version.ToString());
                return;
            }
        }

        // Blocks this worker thread on the async call; null means the feed has nothing newer than
        // the installed version.
        var info = _mgr.CheckForUpdatesAsync().GetAwaiter().GetResult();
        if (info is null)
        {
            DesktopLog.UpdateUpToDate();
            if (!silent) _onStatus("En güncel sürümü kullanıyorsunuz.");
            return;
        }
        var version = info.TargetFullRelease.Version.ToString();
        DesktopLog.UpdateDownloadStart(version);
        if (!silent) _onStatus($"Yeni sürüm indiriliyor (v{version})…");
        // Starts at -10 so the first report is always logged, because -10 / 10 is -1 while any
        // progress from 0 to 9 gives 0. Trace: 0 logs, 5 is skipped, 12 logs and is stored, 19 is
        // skipped, 100 logs.
        var lastLogged = -10;
        _mgr.DownloadUpdatesAsync(info, progress =>
        {
            // Günlüğe her 10 yüzde basamağında bir (başlangıç/bitiş dahil) —
            // her yüzde transfer başına yüzlerce satır üretirdi;
            // indirme çubuğu UI callback'i her yüzde bağımsız çalışır.
            if (progress / 10 != lastLogged / 10)
            {
                lastLogged = progress;
                DesktopLog.UpdateDownloadProgress(version, progress);
            }
            _onProgress?.Invoke(progress);
        }).GetAwaiter().GetResult();
        DesktopLog.UpdateDownloaded(version);
        // Set only after the download call returns, so a failed download never leaves an update
        // marked as staged.
        lock (_sync)
        {
            _pending = info;
        }
        _onUpdateReady(version);
    }

    /// <summary>Kullanıcı "Yeniden başlat" dediğinde — boştayken kurar + yeniden açar.</summary>
    public bool TryApplyAndRestart()
    {
        UpdateInfo? info;
        lock (_sync) info = _pending;
        if (_mgr is null || info is null)
            return false;
        // Busy takes priority over the user's request: false is returned and the update stays
        // staged for a later attempt.
        if (_isBusy())
        {
            // İş sürerken kurulum ertelendi — "yeniden başlat" dendi
            // ama ertelendi, gerekçesiyle.
            DesktopLog.UpdateDeferredBusy();
            return false;
        }
        DesktopLog.UpdateApplyStart(info.TargetFullRelease.Version.ToString());
        _mgr.ApplyUpdatesAndRestart(info, null);
        // ApplyUpdatesAndRestart dönmez (süreci sonlandırır).
        return true;
    }

    /// <summary>
    /// Normal kapanışta (pencere kapatma / Q) indirilmiş sürümü çıkıp SONRA
    /// uygula — sonraki açılış yeni sürüm. Velopack'in
    /// WaitExitThenApplyUpdates deseni. Boşta değilse / hazır güncelleme
    /// yoksa / hata olursa süreç normal kapanır; apply başlamadan önce null
    /// döner (çağıran pencereyi gösterir). Başarıda
    /// <c>WaitExitThenApplyUpdates</c> çağıran sürecin <c>Environment.Exit</c>
    /// ile çıkmasını bekler — bu yüzden pencere binde DEĞİL, dönüşten sonra
    /// kapatılır. Etkili sürüm numarası döner.
    /// </summary>
    public string? ApplyOnExitIfStaged()
    {
        UpdateInfo? info;
        lock (_sync) info = _pending;
        if (_mgr is null || info is null)
            return null;
        if (_isBusy())
        {
            DesktopLog.UpdateDeferredBusy();
            return null;
        }
        // Read before the try, so the log entry and the returned value name the same release.
        var version = info.TargetFullRelease.Version.ToString();
        try
        {
            DesktopLog.UpdateApplyStart(version + " (çıkışta uygulanacak)");
            _mgr.WaitExitThenApplyUpdates(info.TargetFullRelease, silent: true, restart: false);
            return version;
        }
        catch (Exception ex)
        {
            DesktopLog.UpdateError("apply-on-exit", ex);
            return null;
        }
    }
}
