using ZalviRel.Desktop.Bridge;

namespace ZalviRel.Desktop.Services;

/// <summary>
/// Desktop settings kept in <c>settings.json</c>; <see cref="SettingsService"/> reads and writes
/// them camelCase.
/// </summary>
public sealed class AppSettings
{
    /// <summary>Colour theme; dark unless chosen otherwise, as App.axaml starts.</summary>
    public AppTheme Theme { get; set; } = AppTheme.Dark;

    /// <summary>History rows kept, newest first.</summary>
    public int MaxHistoryEntries { get; set; } = 100;

    /// <summary>Web Bridge options, handed to the bridge host as the same instance.</summary>
    public BridgeOptions Bridge { get; set; } = new();

    /// <summary>Whether the <c>zalvirel://</c> scheme is registered.</summary>
    public bool BrowserIntegrationEnabled { get; set; } = true;

    public bool DeveloperMode { get; set; }

    /// <summary>Off (recommended): start in the tray only.</summary>
    public bool ShowMainWindowOnStart { get; set; }

    /// <summary>Start with the user's session (installed copies on Windows only).</summary>
    public bool StartWithWindows { get; set; } = true;

    public List<TimestampAuthorityConfig> TimestampAuthorities { get; set; } = [];

    /// <summary>Name of the TSA used for timestamps.</summary>
    public string? ActiveTimestampAuthority { get; set; }

    public string DefaultTsaUrl { get; set; } = "";
}

/// <summary>Theme choice in Settings.</summary>
public enum AppTheme
{
    System,
    Light,
    Dark,
}
