/*
 * Describes one file to sign: FromPath reads its name and size from disk and picks a format by
 * extension, while Status and OutputPath raise change notifications for bound views.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZalviRel.Desktop.ViewModels;

public partial class SignItem : ObservableObject
{
    [ObservableProperty]
    string _status = "Bekliyor";

    [ObservableProperty]
    string? _outputPath;

    public required string Path { get; init; }
    public required string FileName { get; init; }
    public required long Size { get; init; }
    public required SignFormat Format { get; init; }

    /// <summary>
    /// The file must exist, since FileInfo.Length throws otherwise.
    /// </summary>
    public static SignItem FromPath(string path)
    {
        var info = new FileInfo(path);
        return new SignItem
        {
            Path = path,
            FileName = info.Name,
            Size = info.Length,
            Format = DetectFormat(path),
        };
    }

    /// <summary>
    /// The match ignores case, so "A.PDF" gives Pades; any other extension, or none, falls back to
    /// Cades.
    /// </summary>
    static SignFormat DetectFormat(string path) => System.IO.Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".pdf" => SignFormat.Pades,
        ".xml" => SignFormat.Xades,
        _ => SignFormat.Cades,
    };
}
