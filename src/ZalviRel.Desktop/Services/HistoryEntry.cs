using System.Text.Json.Serialization;

namespace ZalviRel.Desktop.Services;

/// <summary>One signing-history row (<c>history.json</c>).</summary>
public sealed class HistoryEntry
{
    public DateTime Timestamp { get; set; }
    public string Format { get; set; } = "";
    public string InputPath { get; set; } = "";
    public string? OutputPath { get; set; }
    public string SignerSubject { get; set; } = "";
    public string SignerThumbprint { get; set; } = "";
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }

    /// <summary>Name of the signed file, as the history list shows it.</summary>
    [JsonIgnore]
    public string FileName => Path.GetFileName(InputPath);
}
