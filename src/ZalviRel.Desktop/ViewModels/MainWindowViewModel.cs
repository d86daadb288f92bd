/*
 * The constructor creates the settings, history and token discovery services and passes them, with
 * SetStatus as the status callback, to each page view model. Page switching runs through
 * SelectedPage. Its generated change hook deactivates the old page's view and activates the new
 * one, and OpenFilesForSigning and OpenVerify set it before running commands on the target page.
 * Dispose deactivates the Sign page and disposes token discovery.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZalviRel.Desktop.Services;

namespace ZalviRel.Desktop.ViewModels;

/// <summary>
/// The main window's shell: owns the services, the pages and the status bar, and activates the
/// selected page.
/// </summary>
public partial class MainWindowViewModel : ViewModelBase, IDisposable
{
    private readonly SignViewModel _sign;
    private readonly VerifyViewModel _verify;

    [ObservableProperty] private NavPage? _selectedPage;
    [ObservableProperty] private string _statusText = "Hazır.";

    public MainWindowViewModel()
    {
        Settings = new SettingsService();
        // The theme is applied before any page view model is built.
        Settings.ApplyTheme();
        var history = new HistoryService(Settings);
        TokenDiscovery = new TokenDiscoveryService();

        _sign = new SignViewModel(TokenDiscovery, history, Settings, SetStatus, OpenVerify);
        _verify = new VerifyViewModel(SetStatus);
        Pages =
        [
            new NavPage("İmzala", "Sign", "\uE8AC", _sign),
            new NavPage("Doğrula", "Verify", "\uE73E", _verify),
            new NavPage("Kartlar", "Tokens", "\uE8C7", new TokensViewModel(TokenDiscovery, SetStatus)),
            new NavPage("Tarihçe", "History", "\uE81C", new HistoryViewModel(history, SetStatus)),
            new NavPage("Ayarlar", "Settings", "\uE713", new SettingsViewModel(Settings, new ShellIntegration(), SetStatus)),
        ];
        // Setting this fires OnSelectedPageChanged, which activates the Sign page at startup.
        SelectedPage = Pages[0];
    }

    public SettingsService Settings { get; }
    public TokenDiscoveryService TokenDiscovery { get; }
    public IReadOnlyList<NavPage> Pages { get; }

    public void SetStatus(string message) => StatusText = message;

    /// <summary>Shows the Sign page with the files queued.</summary>
    public void OpenFilesForSigning(IReadOnlyList<string> paths)
    {
        // Pages are found by reference to the view model; both the Sign and Verify pages are
        // always in Pages.
        SelectedPage = Pages.First(p => p.View == _sign);
        _sign.AddFilesCommand.Execute(paths);
    }

    /// <summary>The Sign page's "verify output": the Verify page checks the file.</summary>
    private void OpenVerify(string path)
    {
        SelectedPage = Pages.First(p => p.View == _verify);
        // The file is set before VerifyCommand runs, so verification sees the new path.
        _verify.SetFileCommand.Execute(path);
        _verify.VerifyCommand.Execute(null);
    }

    partial void OnSelectedPageChanged(NavPage? oldValue, NavPage? newValue)
    {
        // The returned tasks are not awaited, so the hook returns while activation may still be
        // running.
        oldValue?.View.OnDeactivatedAsync();
        newValue?.View.OnActivatedAsync();
    }

    public void Dispose()
    {
        _sign.OnDeactivatedAsync();
        TokenDiscovery.Dispose();
    }
}
