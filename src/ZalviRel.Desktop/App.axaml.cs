using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core.Plugins;
using Avalonia.Markup.Xaml;
using FluentAvalonia.Styling;
using Microsoft.Extensions.DependencyInjection;
using ZalviRel.Desktop.Bridge;
using ZalviRel.Desktop.Bridge.ProtocolHandler;
using ZalviRel.Desktop.Bridge.SingleInstance;
using ZalviRel.Desktop.Bridge.Webhook;
using ZalviRel.Desktop.Diagnostics;
using ZalviRel.Desktop.Update;
using ZalviRel.Desktop.ViewModels;
using ZalviRel.Desktop.Services;
using ZalviRel.Desktop.Views;

namespace ZalviRel.Desktop;

public partial class App : Application
{
    private readonly ZalviRelProtocolRegistrar _protocolRegistrar = new();
    private BridgeHost? _bridgeHost;
    private static int _signingDialogs;
    private WebhookQueue? _webhookQueue;
    private BridgeWebhookDispatcher? _webhookDispatcher;
    private CancellationTokenSource? _webhookCts;
    private TrayIcon? _trayIcon;
    private NativeMenuItem? _bridgeStatusItem;
    private NativeMenuItem? _devTestItem;
    private NativeMenuItemSeparator? _trayMenuSeparator;
    private NativeMenu? _trayMenu;
    private SettingsService? _settings;
    private MainWindowViewModel? _mainVm;
    private MainWindow? _mainWindow;
    private DesktopUpdater? _updater;
    private NativeMenuItem? _updateCheckItem;
    private NativeMenuItem? _updateApplyItem;
    private string _lastUpdateStatus = "—";
    private Bridge.Redirect.RedirectSignCoordinator? _redirect;

    /// <summary>
    /// Set only when the tray "Çıkış" item actually requested the exit,
    /// so the close shield never has to guess.
    /// </summary>
    public static bool IsExitRequested { get; private set; }

    /// <summary>
    /// Desktop-local developer mode flag. Exposed so Avalonia view models
    /// and tray events read it via a single static property instead of
    /// reaching into the settings service directly.
    /// </summary>
    public static bool DeveloperMode { get; private set; }

    /// <summary>True when the updater reports an active (managed) installation.</summary>
    public static bool IsManagedInstall { get; private set; }

    /// <summary>Installed semantic version (assembly version without build metadata).</summary>
    public static string AppVersion
    {
        get
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);
            return $"{version.Major}.{version.Minor}.{version.Build}";
        }
    }

    internal static SingleInstanceMutex? SingleInstance { get; set; }

    /// <summary>
    /// In-memory host-PIN cache shared by the web Bridge and native
    /// signing panes.
    /// </summary>
    public static BridgePinCache BridgePin { get; } = new();

    /// <summary>
    /// In-memory intent queue shared by the BridgeHost executor (creates
    /// an intent) and the native BridgeSigningDialog (consumer); the
    /// executor awaits the intent's TCS.
    /// </summary>
    public static BridgeIntentService BridgeIntent { get; } = new();

    /// <summary>Bridge audit log shared through the bridge runtime.</summary>
    public static BridgeAuditService BridgeAudit => BridgeRuntime.Audit;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            UnhandledExceptionGuard.InstallDispatcherGuard();
            // OnExplicitShutdown keeps the process alive after the main window closes, so the app
            // lives on in the tray. Only desktop.Shutdown() from the tray "Çıkış" item ends it.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var vm = new MainWindowViewModel();
            _mainVm = vm;

            // When this setting is off, startup is tray-only, and the window is created on first
            // demand.
            if (vm.Settings.Current.ShowMainWindowOnStart)
                EnsureMainWindow(desktop);

            // The updater must be configured before the bridge and autostart. DesktopLog.Startup
            // reads _updater.IsActive, and SyncAutostart reads IsManagedInstall, which
            // ConfigureUpdater sets.
            ConfigureUpdater();
            ConfigureBridge(vm.Settings);
            SyncProtocolRegistration(vm.Settings);
            SyncAutostart(vm.Settings);

            BridgeIntent.IntentReceived += intent => HandleBridgeIntent(desktop, intent);
            BuildTrayIcon(desktop, vm);

            // Args forwarded from a second instance are handled only when the single-instance
            // guard exists.
            if (SingleInstance is not null)
                SingleInstance.IncomingArgs += OnIncomingArgs;

            // The process ends as soon as this handler returns, so it waits for each asynchronous step.
            desktop.Exit += (_, _) =>
            {
                DesktopLog.Shutdown();
                _redirect?.CancelInFlight();
                vm.Dispose();
                SingleInstance?.Dispose();
                try
                {
                    // A webhook shutdown failure is logged and swallowed, so the bridge host is
                    // still disposed and a staged update is still applied.
                    _webhookCts?.Cancel();
                    if (_webhookDispatcher is not null)
                        WaitOnUiThread(_webhookDispatcher.DisposeAsync());
                    _webhookCts?.Dispose();
                }
                catch (Exception ex)
                {
                    Trace.TraceError($"[Webhook] dispatcher shutdown: {ex}");
                }

                if (_bridgeHost is not null)
                    WaitOnUiThread(_bridgeHost.DisposeAsync());

                if (_trayIcon is not null)
                    _trayIcon.IsVisible = false;

                // If an update was staged this session, hand it over to be
                // applied once this process has exited. The next start
                // shows the "sürümüne güncellendi" status.
                var appliedVersion = _updater?.ApplyOnExitIfStaged();
                if (appliedVersion is not null)
                    DesktopLog.Info($"update v{appliedVersion} will be applied after exit");
            };

            // Startup args go through the same path as forwarded args. Null args count as empty.
            HandleArgs(desktop.Args ?? [], desktop, vm);
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Waits for <paramref name="step"/> while the UI thread runs what is posted to it, such as a
    /// closed signing dialog's answer that a bridge request awaits.
    /// </summary>
    private static void WaitOnUiThread(ValueTask step)
    {
        var task = step.AsTask();
        using var done = new CancellationTokenSource();
        task.ContinueWith(_ => done.Cancel(), TaskScheduler.Default);
        Avalonia.Threading.Dispatcher.UIThread.MainLoop(done.Token);
        task.GetAwaiter().GetResult();
    }

    private void ConfigureBridge(SettingsService settings)
    {
        _settings = settings;
        DeveloperMode = settings.Current.DeveloperMode;
        _webhookQueue = new WebhookQueue();
        _webhookCts = new CancellationTokenSource();
        // Jobs saved by an earlier session are loaded before the dispatcher starts. A count of 0
        // posts no status.
        var restored = _webhookQueue.RestoreFromDisk();
        if (restored > 0)
        {
            PostStatus($"Webhook kuyruğunda {restored} bekleyen iş geri yüklendi.");
        }

        var webhookService = new BridgeWebhookService();
        _webhookDispatcher = new BridgeWebhookDispatcher(
            _webhookQueue,
            webhookService,
            null,
            OnWebhookAttempt,
            OnWebhookTerminalFailure);
        _webhookDispatcher.RunAsync(_webhookCts.Token);

        // _updater is already set because ConfigureUpdater runs before this method.
        DesktopLog.Startup(AppVersion, settings.Current.Bridge.EnableBridge, _updater?.IsActive == true);

        // Redirect Sign coordinator. Built BEFORE the Bridge host so the
        // host's IRedirectSignService registration has an instance.
        // The engine resolves the VM per call so token presence is read fresh.
        _redirect = new Bridge.Redirect.RedirectSignCoordinator(
            settings.Current.Bridge,
            new Bridge.Redirect.DialogRedirectSignEngine(() => _mainVm?.TokenDiscovery));

        _bridgeHost = new BridgeHost(
            settings.Current.Bridge,
            _webhookQueue,
            BridgeAudit,
            configureServices: services =>
            {
                // RedirectSignService for /v1/redirect/sign.
                services.AddSingleton<Bridge.Redirect.IRedirectSignService>(_redirect!);

                // Host diagnostics → same log file when the writer exists.
                var logWriter = DesktopLog.Writer;
                if (logWriter is not null)
                    services.AddSingleton<Microsoft.Extensions.Logging.ILoggerProvider>(
                        new FileLoggerProvider(logWriter));
            });
        // The bridge starts on the thread pool so a slow bind does not hold up startup. A start
        // failure is logged and posted, and the app keeps running without the bridge. The status
        // header is refreshed on the UI thread after either outcome.
        if (settings.Current.Bridge.EnableBridge)
            _ = Task.Run(async () =>
            {
                try
                {
                    await _bridgeHost.StartAsync();
                    DesktopLog.BridgeBound(_bridgeHost.Port);
                    PostStatus($"Web Bridge başladı (port {_bridgeHost.Port}).");
                }
                catch (Exception ex)
                {
                    Trace.TraceError($"[Bridge] start failed: {ex}");
                    DesktopLog.BridgeStartFailed(ex);
                    PostStatus("Web Bridge başlatılamadı: " + ex.Message);
                }
                Avalonia.Threading.Dispatcher.UIThread.Post(UpdateBridgeStatusMenu);
            });

        settings.Changed += async _ =>
        {
            // The setting is captured before the hop to the thread pool, so a later change cannot
            // alter this transition. Both branches compare against IsRunning, so repeated events
            // with the same value do nothing.
            var enable = settings.Current.Bridge.EnableBridge;
            await Task.Run(async () =>
            {
                try
                {
                    if (enable && !_bridgeHost.IsRunning)
                    {
                        await _bridgeHost.StartAsync();
                        DesktopLog.BridgeToggled(true);
                        DesktopLog.BridgeBound(_bridgeHost.Port);
                    }
                    else if (!enable && _bridgeHost.IsRunning)
                    {
                        await _bridgeHost.StopAsync();
                        DesktopLog.BridgeToggled(false);
                    }
                }
                catch (Exception ex)
                {
                    Trace.TraceError($"[Bridge] transition failed: {ex}");
                    DesktopLog.Error("bridge transition failed", ex);
                    PostStatus("Web Bridge geçişi başarısız: " + ex.Message);
                }
            });

            // The menu is refreshed only after the transition task has finished, so the header
            // shows the new running state and port.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                UpdateBridgeStatusMenu();
                // Bridge state changes sometimes accompany dev-mode
                // toggles; refresh the menu item even on the same call.
                SyncDeveloperModeToTray();
            });
        };
    }

    /// <summary>
    /// Wires the Velopack-based updater into the tray ("Güncellemeleri
    /// denetle" / "Güncelle ve yeniden başlat") and defers a restart
    /// while a signing operation is in flight.
    /// </summary>
    private void ConfigureUpdater()
    {
        _updater = new DesktopUpdater(
            isBusy: IsBusySigning,
            onUpdateReady: version =>
            {
                // Updater callbacks arrive off the UI thread. They only swap the string reference
                // here and post all menu and status work to the UI thread.
                _lastUpdateStatus = "v" + version + " indirildi, yeniden başlatmada uygulanacak";
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    UpdateUpdaterMenu();
                    PostStatus("Yeni sürüm hazır (v" + version + ") — çıkışta veya tepsiden uygulanabilir.");
                });
            },
            onStatus: message =>
            {
                _lastUpdateStatus = message;
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    UpdateUpdaterMenu();
                    PostStatus(message);
                });
            },
            onProgress: percent =>
            {
                _lastUpdateStatus = $"güncelleme indiriliyor %{percent}";
                Avalonia.Threading.Dispatcher.UIThread.Post(UpdateUpdaterMenu);
            });

        // This must be set before SyncAutostart, which passes it to StartupRegistrar.
        IsManagedInstall = _updater.IsActive;

        // Restarted by an applied update: confirm it once so the user
        // sees the transition actually happened. Goes to the log, the
        // tray update row and the status feed.
        var justUpdatedVersion = Program.RestartedFromUpdate;
        // This is shown once per process start, and only when a value is present.
        if (justUpdatedVersion is not null)
        {
            _lastUpdateStatus = "v" + justUpdatedVersion + " sürümüne güncellendi";
            DesktopLog.Info($"restarted after update to v{justUpdatedVersion}");
            PostStatus($"ZalviRel v{justUpdatedVersion} sürümüne güncellendi.");
        }

        _updater.Start();
    }

    /// <summary>
    /// Busy while a native signing dialog is open, while the redirect
    /// coordinator reports work in progress, or when the latest bridge
    /// audit entry is younger than 60 s. Sync, cheap; called on the
    /// updater's thread.
    /// </summary>
    private bool IsBusySigning()
    {
        // The UI thread changes this counter with Interlocked, but the updater calls this method
        // on its own thread, so it is read with Volatile.
        if (Volatile.Read(ref _signingDialogs) > 0) return true;

        // A redirect-delivered signing run in progress must not be
        // killed by a restart.
        if (_redirect?.IsBusy == true) return true;

        try
        {
            // The first snapshot entry is treated as the latest. For example, an entry 45 s old
            // counts as busy and one 61 s old does not. If the audit read throws, the answer is
            // "not busy", so an audit fault never blocks an update.
            var latest = BridgeAudit.Snapshot().FirstOrDefault();
            return latest is not null && DateTimeOffset.Now - latest.Timestamp < TimeSpan.FromSeconds(60);
        }
        catch { return false; }
    }

    private void SyncProtocolRegistration(SettingsService settings)
    {
        try
        {
            // With integration on, registration is skipped when no executable path can be found.
            // With integration off, unregistering happens only if an entry exists.
            if (settings.Current.BrowserIntegrationEnabled)
            {
                var exe = ResolvePreferredProtocolHandler();
                if (!string.IsNullOrWhiteSpace(exe))
                    _protocolRegistrar.EnsureRegistered(exe);
            }
            else if (_protocolRegistrar.IsRegistered())
            {
                _protocolRegistrar.Unregister();
            }
        }
        catch (Exception ex)
        {
            Trace.TraceError($"[ProtocolRegistrar] startup sync failed: {ex}");
        }
    }

    private static string? ResolvePreferredProtocolHandler()
    {
        return Environment.ProcessPath
            ?? Process.GetCurrentProcess().MainModule?.FileName;
    }

    /// <summary>Syncs the autostart entry with the setting.</summary>
    private void SyncAutostart(SettingsService settings)
    {
        // Autostart is kept only on Windows; other systems leave it untouched.
        if (!OperatingSystem.IsWindows())
            return;

        try
        {
            var exe = Environment.ProcessPath
                ?? Process.GetCurrentProcess().MainModule?.FileName;
            var changed = StartupRegistrar.Sync(
                new WindowsStartupRegistry(),
                settings.Current.StartWithWindows,
                exe,
                IsManagedInstall);
            if (changed)
                DesktopLog.Info("autostart -> " + (settings.Current.StartWithWindows ? "on" : "off"));
        }
        catch (Exception ex)
        {
            DesktopLog.Error("autostart sync failed", ex);
        }
    }

    /// <summary>
    /// This can be called from any thread because the update is posted to the UI thread. Messages
    /// posted while _mainVm is still null are dropped.
    /// </summary>
    private void PostStatus(string message)
    {
        if (_mainVm is null) return;
        Avalonia.Threading.Dispatcher.UIThread.Post(() => _mainVm.SetStatus(message));
    }

    private static void OnWebhookAttempt(WebhookDeliveryReport report)
    {
        BridgeAudit.RecordWebhookDelivery(
            report.Job.JobId,
            report.Job.Attempts,
            report.Job.WebhookUrl,
            report.Result.WebhookStatus,
            report.Result.DurationMs,
            report.Result.Success,
            terminalFailure: false,
            error: report.Result.Error);
    }

    /// <summary>
    /// This records the final failure as a terminal audit entry with zero duration. Its attempt
    /// count is the job's total.
    /// </summary>
    private void OnWebhookTerminalFailure(WebhookJob job)
    {
        BridgeAudit.RecordWebhookDelivery(
            job.JobId,
            job.Attempts,
            job.WebhookUrl,
            job.LastResponseStatus,
            durationMs: 0L,
            success: false,
            terminalFailure: true,
            error: job.LastError);
        PostStatus($"Webhook gönderimi başarısız: {job.WebhookUrl} ({job.Attempts} deneme).");
    }

    // -- Web Bridge native signing dialog -------------------------------------

    private void HandleBridgeIntent(
        IClassicDesktopStyleApplicationLifetime desktop,
        SignIntent intent)
    {
        // The dialog has to be built on the UI thread. The counter rises only once this posted
        // work starts, so an intent still waiting in the dispatcher queue does not yet count as
        // busy.
        Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
        {
            Interlocked.Increment(ref _signingDialogs);

            // Every path completes intent.Tcs, so the bridge executor awaiting it always gets an
            // answer. TrySetResult does not throw if the task is already completed.
            try
            {
                if (_mainVm is null)
                {
                    // Without the main view model there is no token discovery for the dialog, so
                    // the intent fails at once.
                    intent.Tcs.TrySetResult(SignIntentResult.Failed("ui_not_ready"));
                    return;
                }

                var signVm = new BridgeSigningDialogViewModel(_mainVm.TokenDiscovery, _mainVm.Settings, intent);
                var signDlg = new BridgeSigningDialog { DataContext = signVm };

                // Bring the dialog to the foreground for web-triggered signing.
                ZalviRel.Desktop.Foreground.WindowActivator.ShowAndFocus(signDlg);

                var outcome = await signVm.Result;
                // The user may already have closed the dialog, so Close is called only while it is
                // still visible.
                if (signDlg.IsVisible) signDlg.Close();

                // Approval needs both a success flag and signed content. Anything else is a
                // rejection, and a missing error is reported as "user_cancelled".
                if (outcome.Success && outcome.SignedContentBase64 is not null)
                {
                    intent.Tcs.TrySetResult(SignIntentResult.Approve(outcome.SignedContentBase64));
                    PostStatus("Bridge imzası tamamlandı: " + outcome.SignerSubject);
                }
                else
                {
                    intent.Tcs.TrySetResult(SignIntentResult.Reject(outcome.Error ?? "user_cancelled"));
                    PostStatus("Bridge imza işlemi iptal edildi.");
                }
            }
            catch (Exception ex)
            {
                intent.Tcs.TrySetResult(SignIntentResult.Failed(ex.Message));
                DesktopLog.Error("bridge sign dialog failed", ex);
                PostStatus("Bridge imza dialogu hatası: " + ex.Message);
            }
            finally
            {
                // This pairs with the increment above, so IsBusySigning stops reporting busy even
                // when the dialog fails.
                Interlocked.Decrement(ref _signingDialogs);
            }
        });
    }

    /// <summary>
    /// Builds the native tray icon + menu against an existing
    /// <see cref="MainWindowViewModel"/>.
    /// </summary>
    private void BuildTrayIcon(
        IClassicDesktopStyleApplicationLifetime desktop,
        MainWindowViewModel vm)
    {
        var preferencesItem = new NativeMenuItem("Tercihler...");
        preferencesItem.Click += (_, _) =>
        {
            EnsureMainWindow(desktop);
            var page = vm.Pages.FirstOrDefault(p => p.Tag == "Settings");
            if (page is not null)
                vm.SelectedPage = page;
        };

        _bridgeStatusItem = new NativeMenuItem("Bridge: kapalı") { IsEnabled = false };

        _devTestItem = new NativeMenuItem("🔬 Geliştirici Test Sayfası");
        _devTestItem.Click += (_, _) => OpenDevPlayground();

        var forgetPinItem = new NativeMenuItem("PIN'i unut");
        forgetPinItem.Click += (_, _) =>
        {
            DesktopLog.Tray("clear-pins");
            var cleared = BridgePin.Clear();
            PostStatus(cleared > 0
                ? "Hatırlanan PIN bilgisi silindi (" + cleared + ")."
                : "Bellekte hatırlanan PIN yok.");
        };

        var logsItem = new NativeMenuItem("Günlükleri aç");
        logsItem.Click += (_, _) =>
        {
            DesktopLog.Tray("open-logs");
            DiagnosticBundle.OpenFolder(DesktopLog.Directory);
        };

        var diagnosticsItem = new NativeMenuItem("Tanılama paketi oluştur");
        diagnosticsItem.Click += (_, _) => CreateDiagnosticsBundle();

        _updateCheckItem = new NativeMenuItem("Güncellemeleri denetle");
        _updateCheckItem.Click += (_, _) =>
        {
            DesktopLog.Tray("check-updates");
            _updater?.CheckNow();
        };
        _updateApplyItem = new NativeMenuItem("Güncelle ve yeniden başlat");
        _updateApplyItem.Click += (_, _) =>
        {
            DesktopLog.Tray("apply-update");
            if (_updater?.TryApplyAndRestart() != true)
                PostStatus(_updater?.HasPendingUpdate == true
                    ? "Şu anda bir imza işlemi sürüyor; tamamlanınca tekrar deneyin."
                    : "Uygulanacak bir güncelleme yok.");
        };

        var quitItem = new NativeMenuItem("Çıkış");
        quitItem.Click += (_, _) =>
        {
            DesktopLog.Tray("quit");
            IsExitRequested = true;
            desktop.Shutdown();
        };

        _trayMenuSeparator = new NativeMenuItemSeparator();

        // The dev item is added here only if developer mode is on at startup. Later toggles go
        // through SyncDeveloperModeToTray, which places it right after the Bridge status line.
        _trayMenu = new NativeMenu
        {
            preferencesItem,
            _bridgeStatusItem,
        };

        // Dev-mode item: present only when DeveloperMode is on.
        if (DeveloperMode)
            _trayMenu.Add(_devTestItem);

        _trayMenu.Add(new NativeMenuItemSeparator());
        _trayMenu.Add(_updateCheckItem);
        _trayMenu.Add(forgetPinItem);
        _trayMenu.Add(logsItem);
        _trayMenu.Add(diagnosticsItem);
        _trayMenu.Add(_trayMenuSeparator);
        _trayMenu.Add(quitItem);

        // This runs after the menu is built so an update already pending is placed next to the
        // check item. It also matters because UpdateUpdaterMenu returns early while the menu
        // fields are null.
        UpdateUpdaterMenu();

        _trayIcon = new TrayIcon
        {
            Icon = new WindowIcon(
                AssetLoaderHelper.OpenTrayIcon()),
            ToolTipText = "ZalviRel — e-İmza",
            Menu = _trayMenu,
            IsVisible = true,
        };
        _trayIcon.Clicked += (_, _) => EnsureMainWindow(desktop);

        UpdateBridgeStatusMenu();
    }

    /// <summary>
    /// Refreshes the disabled "Bridge:" header on the tray menu so users
    /// can confirm the per-run port at a glance. Call sites run on the
    /// UI thread.
    /// </summary>
    private void UpdateBridgeStatusMenu()
    {
        if (_bridgeStatusItem is null || _bridgeHost is null) return;
        // The port is shown only when the host is running and has reported a bound port. Otherwise
        // the header reads "kapalı".
        _bridgeStatusItem.Header = _bridgeHost.IsRunning && _bridgeHost.Port is { } port
            ? $"Bridge: çalışıyor • :{port}"
            : "Bridge: kapalı";
    }

    /// <summary>
    /// Refreshes the tray updater entries: the "Güncellemeleri denetle"
    /// header reflects the last known updater state (disabled when the
    /// updater is inactive for this installation), and the
    /// "Güncelle ve yeniden başlat" entry is inserted only when a
    /// downloaded update is actually waiting.
    /// </summary>
    private void UpdateUpdaterMenu()
    {
        if (_trayMenu is null || _updateCheckItem is null || _updateApplyItem is null) return;

        // "—" is the value meaning no updater status yet, so the bare header is shown.
        _updateCheckItem.Header = _updater?.IsActive == true
            ? (_lastUpdateStatus == "—" ? "Güncellemeleri denetle" : "Güncellemeleri denetle (" + _lastUpdateStatus + ")")
            : "Güncelleme: bu kurulum için kapalı";
        _updateCheckItem.IsEnabled = _updater?.IsActive == true;

        // The apply item is inserted right after the check item, or at the top if the check item
        // is gone. When it is already showing, only its header is refreshed, because the pending
        // version can change.
        var hasPending = _updater?.HasPendingUpdate == true;
        var showing = _trayMenu.Items.Contains(_updateApplyItem);
        if (hasPending && !showing)
        {
            _updateApplyItem.Header = "Güncelle ve yeniden başlat (v" + _updater!.PendingVersion + ")";
            var anchor = _trayMenu.Items.IndexOf(_updateCheckItem);
            _trayMenu.Items.Insert(anchor >= 0 ? anchor + 1 : 0, _updateApplyItem);
        }
        else if (!hasPending && showing)
        {
            _trayMenu.Items.Remove(_updateApplyItem);
        }
        else if (hasPending)
        {
            _updateApplyItem.Header = "Güncelle ve yeniden başlat (v" + _updater!.PendingVersion + ")";
        }
    }

    /// <summary>
    /// Shows or hides the dev playground item based on the current
    /// developer mode. Called whenever the settings change (e.g. user
    /// toggles dev mode).
    /// </summary>
    private void SyncDeveloperModeToTray()
    {
        if (_settings is null || _trayMenu is null || _devTestItem is null || _trayMenuSeparator is null)
            return;

        var desired = _settings.Current.DeveloperMode;
        // The static flag follows the setting on every call, so view models reading
        // App.DeveloperMode see the current value.
        DeveloperMode = desired;

        var isVisible = _trayMenu.Items.Contains(_devTestItem);

        if (desired && !isVisible)
        {
            // Anchor the dev item right after the Bridge status line so
            // it appears in a predictable, ergonomic spot.
            var anchor = _bridgeStatusItem is null ? -1 : _trayMenu.Items.IndexOf(_bridgeStatusItem);
            var insertAt = anchor >= 0 ? anchor + 1 : 0;
            _trayMenu.Items.Insert(insertAt, _devTestItem);
        }
        else if (!desired && isVisible)
        {
            _trayMenu.Items.Remove(_devTestItem);
        }
    }

    /// <summary>
    /// Collects a diagnostics bundle (logs plus version, bridge and
    /// updater state) and reveals the new file in Explorer. The work runs
    /// fire-and-forget on the thread pool so the tray icon stays
    /// responsive.
    /// </summary>
    private void CreateDiagnosticsBundle()
    {
        DesktopLog.Tray("create-diagnostics");
        // Bridge state is read on the UI thread before the hop to the thread pool.
        var bridgeState = _bridgeHost is { IsRunning: true, Port: { } p }
            ? "çalışıyor :" + p
            : "kapalı";
        _ = System.Threading.Tasks.Task.Run(() =>
        {
            try
            {
                var info = DiagnosticBundle.ComposeInfo(
                    version: AppVersion,
                    bridgeState: bridgeState,
                    updaterActive: _updater?.IsActive == true,
                    feedUrl: _updater?.FeedUrl ?? "(none)",
                    lastUpdateStatus: _lastUpdateStatus);
                var zip = DiagnosticBundle.Create(DesktopLog.Directory, info);
                DesktopLog.Info("diagnostics bundle created: " + LogRedaction.Path(zip));
                DiagnosticBundle.RevealInExplorer(zip);
                PostStatus("Tanılama paketi masaüstünde oluşturuldu.");
            }
            catch (Exception ex)
            {
                DesktopLog.Error("diagnostics bundle failed", ex);
                PostStatus("Tanılama paketi oluşturulamadı: " + ex.Message);
            }
        });
    }

    /// <summary>
    /// Opens the dev-mode playground of the running bridge in the user's
    /// default browser.
    /// </summary>
    private void OpenDevPlayground()
    {
        // Without a running host and a known port there is no playground to open, so the click
        // does nothing.
        if (_bridgeHost is not { IsRunning: true, Port: { } port })
            return;

        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = $"http://127.0.0.1:{port}/dev/playground",
                UseShellExecute = true,
            };
            Process.Start(psi);
        }
        catch (Exception ex)
        {
            Trace.TraceError($"[Dev] failed to open playground: {ex.Message}");
        }
    }

    private void OnIncomingArgs(string[] args)
    {
        // Forwarded args arrive off the UI thread, so handling is posted to it.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop && _mainVm is not null)
                HandleArgs(args, desktop, _mainVm);
        });
    }

    private void HandleArgs(
        string[] args,
        IClassicDesktopStyleApplicationLifetime desktop,
        MainWindowViewModel vm)
    {
        var parsed = ZalviRelProtocolArgs.Parse(args);
        DesktopLog.ProtocolArgs(parsed.Action.ToString(),
            parsed.SessionId is not null ? LogRedaction.SessionId(parsed.SessionId) : LogRedaction.FileName(parsed.Path));
        // Each recognised protocol action returns early. Any other action falls through, and the
        // raw args are treated as file paths.
        switch (parsed.Action)
        {
            case ProtocolAction.Launch:
            case ProtocolAction.ShowMainWindow:
                EnsureMainWindow(desktop);
                return;

            case ProtocolAction.SignFile:
            case ProtocolAction.FilePath:
                EnsureMainWindow(desktop);
                if (parsed.Path is not null)
                    vm.OpenFilesForSigning([parsed.Path]);
                return;

            case ProtocolAction.RedirectSession:
                if (parsed.SessionId is not null)
                    StartRedirectSession(parsed.SessionId);
                return;

            // Wake only reaches the running instance; nothing is opened or shown.
            case ProtocolAction.Wake:
                return;
        }

        // Blank entries and paths that do not exist are dropped. For example, ["a.pdf", "",
        // "gone.pdf"] with only a.pdf on disk opens just a.pdf. If nothing remains, no window is
        // shown.
        var paths = args
            .Where(a => !string.IsNullOrWhiteSpace(a) && File.Exists(a))
            .ToArray();
        if (paths.Length > 0)
        {
            vm.OpenFilesForSigning(paths);
            EnsureMainWindow(desktop);
        }
    }

    /// <summary>
    /// Runs the redirect-session flow for a single
    /// <c>zalvirel://session/{id}</c> arg. Fire-and-forget — the
    /// single-instance callback must not block.
    /// </summary>
    private void StartRedirectSession(string sessionId)
    {
        if (_redirect is null)
        {
            PostStatus("İmza oturumu başlatılamadı: uygulama henüz hazır değil.");
            return;
        }

        // The redirect run goes to the thread pool so the caller returns at once.
        _ = Task.Run(async () =>
        {
            try
            {
                var result = await _redirect.RunFromDeepLinkAsync(sessionId).ConfigureAwait(false);
                // A success shows completion, and the error "user_cancelled" shows cancellation.
                // Any other outcome shows Message, falling back to Error.
                var message = result?.Success == true
                    ? "Uzaktan imza tamamlandı."
                    : result?.Error == "user_cancelled"
                        ? "Uzaktan imza iptal edildi."
                        : "Uzaktan imza başarısız: " + (result.Message ?? result.Error);
                PostStatus(message);
            }
            catch (Exception ex)
            {
                DesktopLog.Error("redirect-session deep-link failed", ex);
                PostStatus("Uzaktan imza başarısız: " + ex.Message);
            }
        });
    }

    private void EnsureMainWindow(IClassicDesktopStyleApplicationLifetime desktop)
    {
        if (_mainVm is null) return;

        // The window is created once and reused. It becomes desktop.MainWindow only on creation.
        if (_mainWindow is null)
        {
            _mainWindow = new MainWindow
            {
                DataContext = _mainVm,
            };
            desktop.MainWindow = _mainWindow;
        }

        if (!_mainWindow.IsVisible)
            _mainWindow.Show();

        // A minimised window is restored before activation so it actually comes to the front.
        if (_mainWindow.WindowState == WindowState.Minimized)
            _mainWindow.WindowState = WindowState.Normal;

        _mainWindow.Activate();
    }
}
