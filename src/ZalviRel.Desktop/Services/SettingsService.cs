/*
 * Loads app settings from a camelCase JSON file in the user's application data folder when
 * constructed, keeps them in Current, and writes them back through Save. Timestamp authority
 * entries are matched by name, ignoring case. AddOrUpdateTsa replaces or appends an entry,
 * RemoveTsa deletes one and picks a new active entry, and GetActiveTsa looks up the active name.
 * After loading, the constructor adds any of three built-in presets that are missing. ApplyTheme
 * pushes the chosen theme to the running Avalonia application.
 */
using System.Text.Json;

using Avalonia;

using Avalonia.Styling;

namespace ZalviRel.Desktop.Services;

public sealed class SettingsService
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    private readonly string _filePath;

    // Set when the file exists but could not be read, so seeding does not write defaults over it.
    private bool _loadFailed;

    public event Action<AppSettings>? Changed;

    public AppSettings Current { get; private set; } = new();

    public SettingsService()
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
            "DorsaFen", "Sign");

        Directory.CreateDirectory(dir);

        _filePath = Path.Combine(dir, "settings.json");

        Load();
        SeedTsaPresetsIfMissing();
    }

    public string FilePath => _filePath;

    public void Load()
    {
        if (!File.Exists(_filePath))
        {
            Current = new AppSettings();
            return;
        }

        try
        {
            var json = File.ReadAllText(_filePath);
            // A file holding JSON null produces defaults rather than a null Current, and
            // _loadFailed stays false in that case.
            Current = JsonSerializer.Deserialize<AppSettings>(json, Json) ?? new AppSettings();
        }
        catch
        {
            Current = new AppSettings();
            _loadFailed = true;
        }
    }

    public void Save()
    {
        try
        {
            File.WriteAllText(_filePath, JsonSerializer.Serialize(Current, Json));
            // Changed fires only after the write succeeds. A failed write is swallowed, so
            // listeners hear nothing, but Current still holds the unsaved values.
            Changed?.Invoke(Current);
        }
        catch { }
    }

    public void AddOrUpdateTsa(TimestampAuthorityConfig tsa)
    {
        ArgumentNullException.ThrowIfNull(tsa);

        if (string.IsNullOrWhiteSpace(tsa.Name))
            throw new ArgumentException("TSA name is required.", nameof(tsa));

        var existingIndex = Current.TimestampAuthorities.FindIndex(
            t => string.Equals(t.Name, tsa.Name, StringComparison.OrdinalIgnoreCase));

        if (existingIndex >= 0)
            Current.TimestampAuthorities[existingIndex] = tsa;
        else
            Current.TimestampAuthorities.Add(tsa);

        // When no authority is active, the entry just added or updated becomes the active one.
        if (string.IsNullOrEmpty(Current.ActiveTimestampAuthority))
            Current.ActiveTimestampAuthority = tsa.Name;

        Save();
    }

    public void RemoveTsa(string name)
    {
        Current.TimestampAuthorities.RemoveAll(
            t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));

        if (string.Equals(Current.ActiveTimestampAuthority, name, StringComparison.OrdinalIgnoreCase))
            Current.ActiveTimestampAuthority = Current.TimestampAuthorities.FirstOrDefault()?.Name;

        Save();
    }

    /// <summary>
    /// Returns null when no name is active or when the active name matches no entry.
    /// </summary>
    public TimestampAuthorityConfig? GetActiveTsa() =>
        Current.TimestampAuthorities
            .FirstOrDefault(t => string.Equals(t.Name, Current.ActiveTimestampAuthority, StringComparison.OrdinalIgnoreCase));

    private void SeedTsaPresetsIfMissing()
    {
        TimestampAuthorityConfig[] presets =
        [
            new()
            {
                Name = "KamuSM",
                Url = "http://zd.kamusm.gov.tr",
                PolicyOid = "2.16.792.1.2.1.1.5.7.3.1",
                HashAlgorithm = "SHA256",
                Scheme = "KamuSM"
            },
            new()
            {
                Name = "E-Tuğra",
                Url = "https://tsa.e-tugra.com.tr",
                HashAlgorithm = "SHA256",
                Scheme = "RFC3161"
            },
            new()
            {
                Name = "FreeTSA",
                Url = "https://freetsa.org/tsr",
                HashAlgorithm = "SHA256",
                Scheme = "RFC3161"
            }
        ];

        var changed = false;

        foreach (var preset in presets)
        {
            // Presets are matched by name only, so a user entry with a preset's name, in any case,
            // keeps its own URL and other settings.
            var exists = Current.TimestampAuthorities.Any(
                t => string.Equals(t.Name, preset.Name, StringComparison.OrdinalIgnoreCase));

            if (!exists)
            {
                Current.TimestampAuthorities.Add(preset);
                changed = true;
            }
        }

        // An empty active name falls back to the first entry, which may be a user entry loaded
        // from the file rather than a preset.
        if (string.IsNullOrEmpty(Current.ActiveTimestampAuthority) && Current.TimestampAuthorities.Count > 0)
        {
            Current.ActiveTimestampAuthority = Current.TimestampAuthorities[0].Name;
            changed = true;
        }

        // Writes the file only when seeding added something, e.g. on first run, and never over a
        // file that could not be read.
        if (changed && !_loadFailed)
            Save();
    }

    public void ApplyTheme()
    {
        if (Application.Current is null) return;

        // Any AppTheme value other than Light or Dark maps to ThemeVariant.Default.
        Application.Current.RequestedThemeVariant = Current.Theme switch
        {
            AppTheme.Light => ThemeVariant.Light,
            AppTheme.Dark => ThemeVariant.Dark,
            _ => ThemeVariant.Default
        };
    }
}
