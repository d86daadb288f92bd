/*
 * Keeps history entries newest first in memory and mirrors the whole list to a JSON file in the
 * user's application data folder. The constructor loads that file once. Add and Clear change the
 * list, save it and then raise Changed so listeners can re-read Entries. The length cap comes from
 * the shared SettingsService and is applied only when an entry is added.
 */
using System.Text.Json;

namespace ZalviRel.Desktop.Services;

public sealed class HistoryService
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private readonly string _filePath;
    private readonly SettingsService _settings;
    private readonly List<HistoryEntry> _entries = [];

    public event Action? Changed;

    public IReadOnlyList<HistoryEntry> Entries => _entries;

    public HistoryService(SettingsService settings)
    {
        _settings = settings;
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "DorsaFen", "Sign");
        Directory.CreateDirectory(dir);
        _filePath = Path.Combine(dir, "history.json");
        Load();
    }

    public void Add(HistoryEntry entry)
    {
        _entries.Insert(0, entry);
        Trim();
        Save();
        Changed?.Invoke();
    }

    public void Clear()
    {
        _entries.Clear();
        Save();
        Changed?.Invoke();
    }

    private void Trim()
    {
        // A negative setting counts as zero and empties the list. With a cap of 3 and 4 entries,
        // only the last (oldest) entry is removed.
        var max = Math.Max(0, _settings.Current.MaxHistoryEntries);
        while (_entries.Count > max) _entries.RemoveAt(_entries.Count - 1);
    }

    private void Load()
    {
        if (!File.Exists(_filePath)) return;
        try
        {
            var loaded = JsonSerializer.Deserialize<List<HistoryEntry>>(File.ReadAllText(_filePath), Json);
            if (loaded != null) _entries.AddRange(loaded);
        }
        catch
        {
            // Corrupt history shouldn't prevent the app from starting.
        }
    }

    private void Save()
    {
        try { File.WriteAllText(_filePath, JsonSerializer.Serialize(_entries, Json)); }
        catch { }
    }
}
