/*
 * Mirrors persisted application settings into bindable properties for a settings screen and writes
 * each edit straight back through SettingsService, saving on every change. The constructor seeds
 * state from settings.Current, the shell integration and the shared bridge audit log, and the
 * generated OnXChanged hooks then push each later property change into settings.Current before
 * calling Save. Bridge origins and timestamp authorities are edited as lists that are kept in step
 * with the stored settings. Every outcome, including caught failures, is reported as text through
 * the status callback.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalviRel.Desktop.Bridge;
using ZalviRel.Desktop.Bridge.ProtocolHandler;
using ZalviRel.Desktop.Services;
using Avalonia.Threading;

namespace ZalviRel.Desktop.ViewModels;

public partial class SettingsViewModel : ViewModelBase
{
    /// <summary>
    /// Its Current object is changed in place by every handler, and Save persists it.
    /// </summary>
    private readonly SettingsService _settings;
    private readonly ShellIntegration _shell;
    private readonly ZalviRelProtocolRegistrar _registrar;
    /// <summary>
    /// Receives each user-facing result message, so failures are reported here rather than thrown
    /// to the view.
    /// </summary>
    private readonly Action<string> _setStatus;

    [ObservableProperty] private AppTheme _theme;
    [ObservableProperty] private int _maxHistoryEntries;
    [ObservableProperty] private bool _shellInstalled;
    [ObservableProperty] private string _settingsPath;
    [ObservableProperty] private TsaEntry? _selectedTsa;

    // Web Bridge ayarları
    [ObservableProperty] private bool _bridgeEnabled;
    /// <summary>
    /// null! marks "no selection" despite the non-nullable type, and RemoveBridgeOrigin resets it
    /// the same way.
    /// </summary>
    [ObservableProperty] private string _selectedOrigin = null!;

    public SettingsViewModel(SettingsService settings, ShellIntegration shell,
                             Action<string> setStatus,
                             ZalviRelProtocolRegistrar? registrar = null)
    {
        _settings = settings;
        _shell = shell;
        _registrar = registrar ?? new ZalviRelProtocolRegistrar();
        _setStatus = setStatus;
        // Assigning backing fields instead of the generated properties keeps the OnXChanged hooks
        // from running during construction, so loading does not save, re-apply the theme or touch
        // the registrar or startup registry.
        _theme = settings.Current.Theme;
        _maxHistoryEntries = settings.Current.MaxHistoryEntries;
        // Queried from the shell integration itself, not read from stored settings.
        _shellInstalled = shell.IsInstalled();
        _settingsPath = settings.FilePath;
        _bridgeEnabled = settings.Current.Bridge.EnableBridge;
        _browserIntegrationEnabled = settings.Current.BrowserIntegrationEnabled;
        _developerMode = settings.Current.DeveloperMode;
        _showMainWindowOnStart = settings.Current.ShowMainWindowOnStart;
        _startWithWindows = settings.Current.StartWithWindows;
        foreach (var o in settings.Current.Bridge.AllowedOrigins)
            BridgeAllowedOrigins.Add(o);
        RefreshAuditEntries();
        App.BridgeAudit.Changed += OnBridgeAuditChanged;
        RefreshTsaList();
    }

    private void OnBridgeAuditChanged()
    {
        // Post queues the rebuild on the Avalonia UI thread, so the collection is modified there
        // whichever thread raised Changed.
        Dispatcher.UIThread.Post(RefreshAuditEntries);
    }

    private void RefreshAuditEntries()
    {
        // Rebuilds from a full snapshot instead of applying differences, so after each refresh the
        // list matches the audit log exactly.
        BridgeAuditEntries.Clear();
        foreach (var e in App.BridgeAudit.Snapshot())
            BridgeAuditEntries.Add(e);
    }

    [RelayCommand]
    private void ClearBridgeAudit()
    {
        App.BridgeAudit.Clear();
        _setStatus("Bridge etkinlik kaydı temizlendi.");
    }

    [RelayCommand]
    private void ClearBridgePinCache()
    {
        // Clear returns how many entries were dropped, and zero selects the "nothing remembered"
        // message.
        var count = App.BridgePin.Clear();
        _setStatus(count == 0 ? "Hatırlanmış PIN yok." : $"{count} hatırlanmış PIN unutuldu.");
    }

    [RelayCommand]
    private void AddBridgeOrigin()
    {
        var trimmed = (NewOriginInput ?? "").Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(trimmed)) { _setStatus("Origin boş."); return; }
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri)
            || (uri.Scheme != "https" && uri.Scheme != "http"))
        {
            _setStatus("Geçersiz origin — şema https:// veya http:// olmalı."); return;
        }

        var normalized = uri.Scheme + "://" + uri.Authority;
        // The duplicate check ignores case, matching how removal compares stored origins.
        if (BridgeAllowedOrigins.Contains(normalized, StringComparer.OrdinalIgnoreCase))
        { _setStatus("Origin zaten listede: " + normalized); return; }

        BridgeAllowedOrigins.Add(normalized);
        // The visible list and the stored list are both updated before Save so the two stay equal.
        _settings.Current.Bridge.AllowedOrigins.Add(normalized);
        _settings.Save();
        NewOriginInput = "";
        _setStatus("Origin eklendi: " + normalized);
    }

    [RelayCommand]
    private void RemoveBridgeOrigin()
    {
        var origin = SelectedOrigin;
        if (string.IsNullOrWhiteSpace(origin)) return;
        // The visible list removes the exact string, while the stored list drops every case
        // variant of it.
        BridgeAllowedOrigins.Remove(origin);
        _settings.Current.Bridge.AllowedOrigins
            .RemoveAll(o => string.Equals(o, origin, StringComparison.OrdinalIgnoreCase));
        _settings.Save();
        SelectedOrigin = null!;
        _setStatus("Origin silindi: " + origin);
    }

    public AppTheme[] AvailableThemes { get; } =
    {
        AppTheme.System, AppTheme.Light, AppTheme.Dark
    };

    public string[] HashAlgorithms { get; } = { "SHA256", "SHA384", "SHA512" };
    public string[] TsaSchemes { get; } = { "RFC3161", "KamuSM" };

    public ObservableCollection<TsaEntry> TimestampAuthorities { get; } = new();
    public ObservableCollection<string> BridgeAllowedOrigins { get; } = new();
    public ObservableCollection<BridgeAuditEntry> BridgeAuditEntries { get; } = new();

    [ObservableProperty] private string _newOriginInput = "";

    [ObservableProperty] private string _editName = "";
    [ObservableProperty] private string _editUrl = "";
    [ObservableProperty] private string _editUsername = "";
    [ObservableProperty] private string _editPassword = "";
    [ObservableProperty] private string _editPolicyOid = "";
    [ObservableProperty] private string _editHash = "SHA256";
    [ObservableProperty] private string _editScheme = "RFC3161";
    [ObservableProperty] private bool _browserIntegrationEnabled;
    [ObservableProperty] private bool _developerMode;
    [ObservableProperty] private bool _showMainWindowOnStart;
    [ObservableProperty] private bool _startWithWindows;

    /// <summary>
    /// An entry is flagged active when its name matches ActiveTimestampAuthority ignoring case, and
    /// if no name matches, no entry is flagged.
    /// </summary>
    private void RefreshTsaList()
    {
        TimestampAuthorities.Clear();
        foreach (var tsa in _settings.Current.TimestampAuthorities)
        {
            TimestampAuthorities.Add(new TsaEntry(
                tsa,
                string.Equals(tsa.Name, _settings.Current.ActiveTimestampAuthority,
                    StringComparison.OrdinalIgnoreCase)));
        }
    }

    /// <summary>
    /// Setting SelectedTsa to null only raises OnSelectedTsaChanged when something was selected, so
    /// the explicit resets clear the form even when nothing was.
    /// </summary>
    [RelayCommand] private void NewTsa()
    {
        SelectedTsa = null;
        EditName = "";
        EditUrl = "";
        EditUsername = "";
        EditPassword = "";
        EditPolicyOid = "";
        EditHash = "SHA256";
        EditScheme = "RFC3161";
    }

    /// <summary>
    /// Edit fields are only a form buffer, and nothing reaches settings until this command runs.
    /// </summary>
    [RelayCommand] private void SaveTsa()
    {
        if (string.IsNullOrWhiteSpace(EditName) || string.IsNullOrWhiteSpace(EditUrl))
        {
            _setStatus("TSA için ad ve URL gerekli.");
            return;
        }
        // Any absolute URI scheme is accepted here, unlike bridge origins.
        if (!Uri.TryCreate(EditUrl, UriKind.Absolute, out _))
        {
            _setStatus("Geçersiz URL.");
            return;
        }

        // Name and Url are trimmed, and blank optional fields are stored as null instead of empty
        // strings.
        var config = new TimestampAuthorityConfig
        {
            Name = EditName.Trim(),
            Url = EditUrl.Trim(),
            Username = string.IsNullOrWhiteSpace(EditUsername) ? null : EditUsername.Trim(),
            PolicyOid = string.IsNullOrWhiteSpace(EditPolicyOid) ? null : EditPolicyOid.Trim(),
            HashAlgorithm = EditHash,
            Scheme = string.IsNullOrEmpty(EditScheme) ? "RFC3161" : EditScheme
        };
        // The password goes through SetPassword, not the initializer, and an empty field becomes
        // null.
        config.SetPassword(string.IsNullOrEmpty(EditPassword) ? null : EditPassword);

        _settings.AddOrUpdateTsa(config);
        RefreshTsaList();
        // Re-selecting by name, ignoring case, keeps the editor on the saved entry and reloads the
        // form from the stored config through OnSelectedTsaChanged.
        SelectedTsa = TimestampAuthorities.FirstOrDefault(e =>
            string.Equals(e.Config.Name, config.Name, StringComparison.OrdinalIgnoreCase));
        _setStatus($"TSA kaydedildi: {config.Name}");
    }

    [RelayCommand] private void DeleteTsa()
    {
        if (SelectedTsa is null) return;
        // The name is captured first because RefreshTsaList empties the list that SelectedTsa
        // points into.
        var name = SelectedTsa.Config.Name;
        _settings.RemoveTsa(name);
        RefreshTsaList();
        _setStatus($"TSA silindi: {name}");
    }

    [RelayCommand] private void MakeActiveTsa()
    {
        if (SelectedTsa is null) return;
        var name = SelectedTsa.Config.Name;
        // The active authority is stored by name only, so RefreshTsaList recomputes the flag from
        // it.
        _settings.Current.ActiveTimestampAuthority = name;
        _settings.Save();
        // The refresh empties the bound list, which clears SelectedTsa, so the name was read before.
        RefreshTsaList();
        _setStatus($"Varsayılan TSA: {name}");
    }

    partial void OnThemeChanged(AppTheme value)
    {
        _settings.Current.Theme = value;
        _settings.Save();
        // The value is saved before ApplyTheme is called.
        _settings.ApplyTheme();
        _setStatus($"Tema: {value}");
    }

    partial void OnMaxHistoryEntriesChanged(int value)
    {
        // Negative input is stored as 0, but the property keeps what was typed: entering -5 saves
        // 0 while the field still shows -5.
        _settings.Current.MaxHistoryEntries = Math.Max(0, value);
        _settings.Save();
    }

    partial void OnSelectedTsaChanged(TsaEntry? value)
    {
        if (value is null)
        {
            EditName = EditUrl = EditUsername = EditPassword = EditPolicyOid = "";
            EditHash = "SHA256";
            EditScheme = "RFC3161";
            return;
        }

        var c = value.Config;
        EditName = c.Name;
        EditUrl = c.Url;
        EditUsername = c.Username ?? "";
        // The stored password is loaded into the editable field so that saving without touching it
        // keeps the same value.
        EditPassword = c.GetPassword() ?? "";
        EditPolicyOid = c.PolicyOid ?? "";
        // Empty stored values fall back to the same defaults NewTsa uses.
        EditHash = string.IsNullOrEmpty(c.HashAlgorithm) ? "SHA256" : c.HashAlgorithm;
        EditScheme = string.IsNullOrEmpty(c.Scheme) ? "RFC3161" : c.Scheme;
    }

    [RelayCommand] private void InstallShell()
    {
        try
        {
            _shell.Install();
            // ShellInstalled changes only after Install returns, and on an exception it keeps its
            // previous value while the message is shown.
            ShellInstalled = true;
            _setStatus("Windows Gönder menüsüne eklendi.");
        }
        catch (Exception ex)
        {
            _setStatus("Shell entegrasyonu başarısız: " + ex.Message);
        }
    }

    [RelayCommand] private void UninstallShell()
    {
        try
        {
            _shell.Uninstall();
            ShellInstalled = false;
            _setStatus("Shell entegrasyonu kaldırıldı.");
        }
        catch (Exception ex)
        {
            _setStatus("Kaldırma başarısız: " + ex.Message);
        }
    }

    partial void OnBridgeEnabledChanged(bool value)
    {
        _settings.Current.Bridge.EnableBridge = value;
        _settings.Save();
        _setStatus(value ? "Web Bridge etkinleştirildi." : "Web Bridge devre dışı.");
    }

    partial void OnBrowserIntegrationEnabledChanged(bool value)
    {
        _settings.Current.BrowserIntegrationEnabled = value;
        // The setting is saved before registration is attempted, so if Register or Unregister
        // throws, the saved value and the checkbox keep the new state and only the status reports
        // the failure.
        _settings.Save();
        try
        {
            if (value)
            {
                // Uses ProcessPath, then the main module file name, and throws if both are null,
                // and that throw is caught below and reported as a status message.
                var exe = Environment.ProcessPath
                          ?? System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName
                          ?? throw new InvalidOperationException("Çalıştırılabilir dosya yolu belirlenemedi.");
                _registrar.Register(exe);
                _setStatus("Tarayıcı entegrasyonu açık.");
            }
            else
            {
                _registrar.Unregister();
                _setStatus("Tarayıcı entegrasyonu kapalı.");
            }
        }
        catch (Exception ex)
        {
            _setStatus("Tarayıcı entegrasyonu değiştirilemedi: " + ex.Message);
        }
    }

    partial void OnDeveloperModeChanged(bool value)
    {
        _settings.Current.DeveloperMode = value;
        _settings.Save();
        _setStatus(value ? "Geliştirici modu açık." : "Geliştirici modu kapalı.");
    }

    partial void OnShowMainWindowOnStartChanged(bool value)
    {
        _settings.Current.ShowMainWindowOnStart = value;
        _settings.Save();
        _setStatus(value ? "Açılışta ana pencere gösterilecek." : "Açılışta ana pencere gizli (tray'den açılır).");
    }

    partial void OnStartWithWindowsChanged(bool value)
    {
        _settings.Current.StartWithWindows = value;
        // The preference is saved on every OS, but it is only applied to the startup registry on
        // Windows in a managed install.
        _settings.Save();

        if (!OperatingSystem.IsWindows())
        {
            _setStatus("Windows ile başlatma yalnızca Windows'ta geçerli.");
            return;
        }

        if (!App.IsManagedInstall)
        {
            _setStatus(value
                ? "Ayar kaydedildi; Windows ile başlatma yalnızca kurulu sürümde uygulanır."
                : "Ayar kaydedildi.");
            return;
        }

        // Unlike browser registration, a null path is not turned into an exception here and is
        // passed to Sync unchanged.
        var path = Environment.ProcessPath
                   ?? System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
        // Sync receives the desired on or off state and the current executable path.
        StartupRegistrar.Sync(new WindowsStartupRegistry(), value, path, isManagedInstall: true);
        _setStatus(value
            ? "ZalviRel Windows açılışında başlayacak."
            : "ZalviRel Windows açılışında başlamayacak.");
    }
}
