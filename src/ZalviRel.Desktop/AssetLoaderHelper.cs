using System;
using System.IO;

namespace ZalviRel.Desktop;

/// <summary>
/// Resolves embedded Avalonia resources declared via <c>&lt;AvaloniaResource Include="Assets\**" /&gt;</c>
/// in <c>ZalviRel.Desktop.csproj</c>. The desktop client's embedded resource lives under the
/// assembly name as the host (typically
/// <c>avares://zalvirel-desktop/Assets/icon-256.png</c>); when the
/// csproj rename hasn't been picked up by a stale obj/, the host is the project's default
/// <c>ZalviRel.Desktop</c> and the lookup fails with a misleading
/// "Asset not found" — diagnose here rather than crashing the tray-icon construction.
/// </summary>
internal static class AssetLoaderHelper
{
    /// <summary>
    /// Production path: the file lives under <c>src/ZalviRel.Desktop/Assets/icon-256.png</c>
    /// and is embedded via <c>&lt;AvaloniaResource Include="Assets\**" /&gt;</c>.
    /// </summary>
    private const string TrayIconPath = "Assets/icon-256.png";

    /// <summary>
    /// Opens the embedded tray icon asset. Tries each host in order — the csproj-renamed
    /// host first, then legacy fallbacks — until one resolves that has the file.
    /// </summary>
    /// <exception cref="FileNotFoundException">
    /// Thrown with a diagnostic that names the missing file AND lists the attempted hosts,
    /// rather than Avalonia's misleading 'Asset not found' message which often points
    /// the reader toward the wrong fix (an embedded-resource declaration, not the file
    /// path mismatch or build-cache issue).
    /// </exception>
    public static Stream OpenTrayIcon()
    {
        // Keeps the last host's failure so it becomes the inner exception of the final error.
        Exception? last = null;
        // Hosts are tried in array order, and the first one that opens wins.
        foreach (var host in ResourceHosts)
        {
            try
            {
                return Avalonia.Platform.AssetLoader.Open(new Uri($"avares://{host}/{TrayIconPath}"));
            }
            catch (FileNotFoundException ex)
            {
                // Only a missing file moves on to the next host; any other exception from Open
                // propagates at once.
                last = ex;
            }
        }

        var triedNames = string.Join(", ", ResourceHosts);
        throw new FileNotFoundException(
            $"Tray icon '{TrayIconPath}' not resolvable under avares:// for any known host " +
            $"({triedNames}). Verify <AvaloniaResource Include=\"Assets\\**\" /> " +
            "in ZalviRel.Desktop.csproj and that obj/ + bin/ are not stale.",
            last);
    }

    /// <summary>
    /// Lookup order: the renamed assembly host first, then the project-default name.
    /// </summary>
    private static readonly string[] ResourceHosts =
    [
        "zalvirel-desktop",
        "ZalviRel.Desktop",
    ];
}
