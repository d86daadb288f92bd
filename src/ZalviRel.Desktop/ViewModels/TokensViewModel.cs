using System;
using System.Collections.ObjectModel;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using ZalviRel.Desktop.Services;

namespace ZalviRel.Desktop.ViewModels;

/// <summary>A discovered token, framed for a combobox (the model stays out of the control).</summary>
public sealed record TokenOption(DiscoveredToken Raw)
{
    // The token label with the driver name beside it.
    public string DisplayName => $"{Raw.Slot.Token?.Label}  ({Raw.DriverName})";
}

/// <summary>One certificate on the current token, framed for the operator to choose.</summary>
public sealed record CertOption(string Subject, string Thumbprint, X509Certificate2 Certificate)
{
    // The friendly name with the expiry date beside it.
    public string DisplayName =>
        $"{CertificateDisplay.FriendlyName(Certificate)} · geçerli {Certificate.NotAfter:yyyy-MM-dd}";
}

/// <summary>
/// The "Cihaz ve Kartlar" screen: the drivers we know and the cards they expose right now.
/// </summary>
public partial class TokensViewModel : ViewModelBase
{
    private readonly TokenDiscoveryService _tokenDiscovery;
    private readonly Action<string> _setStatus;

    public ObservableCollection<DriverRow> Drivers { get; } = new();
    public ObservableCollection<TokenRow> LiveTokens { get; } = new();

    [ObservableProperty] private bool _isBusy;

    public TokensViewModel(TokenDiscoveryService discovery, Action<string> setStatus)
    {
        _tokenDiscovery = discovery;
        _setStatus = setStatus;

        // The page loads itself on construction: opening "Cihaz ve Kartlar" should fill it.
        _ = RefreshAsync();
    }

    /// <summary>
    /// Every activation scans again, on top of the scan started by the constructor.
    /// </summary>
    public override Task OnActivatedAsync() => RefreshAsync();

    [RelayCommand]
    private async Task RefreshAsync()
    {
        IsBusy = true;
        _setStatus("Kartlar aranıyor...");
        try
        {
            // Both lists are emptied first so that a repeated refresh replaces the rows instead of
            // appending duplicates. The tokens are emptied again after the scan: an overlapping
            // refresh (the constructor's and an activation's) has emptied them before either ended.
            Drivers.Clear();
            LiveTokens.Clear();

            // Disk lookups first: they fill the page before the slot sweep.
            foreach (DiscoveredDriver d in _tokenDiscovery.FindInstalled())
            {
                Drivers.Add(new DriverRow(d.DisplayName, d.Path));
            }

            // PKCS#11 is synchronous and can take a while; keep the window responsive and
            // force a fresh scan since this is the explicit refresh.
            DiscoveryResult discovery = await Task.Run(() => _tokenDiscovery.DiscoverAllTokens(true));
            LiveTokens.Clear();

            // The await resumes on the captured context, so these additions stay off the worker
            // thread used for the scan.
            foreach (DiscoveredToken t in discovery.Tokens)
            {
                // A slot without a token still gets a row, with placeholder text for the label,
                // model and serial.
                LiveTokens.Add(new TokenRow(
                    Label: t.Slot.Token?.Label ?? "(etiketsiz)",
                    Model: t.Slot.Token?.Model ?? "-",
                    SerialNumber: t.Slot.Token?.SerialNumber ?? "-",
                    DriverName: t.DriverName));
            }

            // For example, two drivers and three cards give "2 sürücü, 3 kart."
            _setStatus($"{Drivers.Count} sürücü, {LiveTokens.Count} kart.");
        }
        finally
        {
            // Runs even when discovery throws, so the busy flag never stays set after a failed
            // scan.
            IsBusy = false;
        }
    }
}

public sealed record DriverRow(string Name, string Path);
public sealed record TokenRow(string Label, string Model, string SerialNumber, string DriverName);
