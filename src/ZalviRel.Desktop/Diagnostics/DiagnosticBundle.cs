/*
 * Packs diagnostics into a zip for support. Create writes the text from ComposeInfo and copies the
 * daily log files into a temporary staging folder, then zips that folder into a time-stamped
 * archive and removes the staging folder. ComposeInfo gathers version, platform, folder, bridge
 * and update details, passing user paths and the feed address through LogRedaction.
 * RevealInExplorer and OpenFolder start explorer.exe and ignore any failure.
 */
using System.Globalization;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;

namespace ZalviRel.Desktop.Diagnostics;

internal static class DiagnosticBundle
{
    public static string Create(string logDirectory, string infoText, string? destinationDirectory = null)
    {
        // With no destination the archive goes to the user's desktop. The folder is created if it
        // is missing.
        string dest = destinationDirectory ?? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        Directory.CreateDirectory(dest);

        // The name carries the local time only to the second, so two bundles made in the same
        // second share a name and the later one replaces the earlier.
        string fileName = "zalvirel-tani-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".zip";
        string zipPath = Path.Combine(dest, fileName);

        // A unique staging folder under the temp path keeps concurrent runs apart. It is deleted
        // in the finally block even when zipping fails, while the zip error itself still reaches
        // the caller.
        string staging = Path.Combine(Path.GetTempPath(), "zalvirel-tani-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        try
        {
            File.WriteAllText(Path.Combine(staging, "info.txt"), infoText, new UTF8Encoding(false));

            if (Directory.Exists(logDirectory))
            {
                string logDest = Path.Combine(staging, "logs");
                Directory.CreateDirectory(logDest);
                // Only files matching the log pattern are copied, size-rollover files included. A
                // file that cannot be copied is skipped so the bundle is still made. With no log
                // folder, the archive holds only info.txt.
                foreach (string src in Directory.EnumerateFiles(logDirectory, "zalvirel-*.log"))
                {
                    try
                    {
                        string target = Path.Combine(logDest, Path.GetFileName(src));
                        CopyShared(src, target);
                    }
                    catch
                    {
                    }
                }
            }

            // ZipFile.CreateFromDirectory throws when the target exists, so an old archive with
            // the same name is removed first.
            if (File.Exists(zipPath))
            {
                File.Delete(zipPath);
            }

            ZipFile.CreateFromDirectory(staging, zipPath, CompressionLevel.Optimal, includeBaseDirectory: false);
        }
        finally
        {
            try
            {
                Directory.Delete(staging, recursive: true);
            }
            catch
            {
            }
        }

        return zipPath;
    }

    public static string ComposeInfo(
        string version,
        string bridgeState,
        bool updaterActive,
        string feedUrl,
        string lastUpdateStatus)
    {
        StringBuilder sb = new();
        sb.AppendLine("ZalviRel — Tanılama Bilgisi");
        sb.AppendLine("=========================");
        sb.AppendLine($"Oluşturulma          : {DateTime.Now:yyyy-MM-dd HH:mm:ss zzz}");
        sb.AppendLine($"Sürüm                : {version}");
        sb.AppendLine($"İşletim sistemi      : {RuntimeInformation.OSDescription}");
        sb.AppendLine($"Mimari               : {RuntimeInformation.OSArchitecture} / process {RuntimeInformation.ProcessArchitecture}");
        sb.AppendLine($".NET çalışma zamanı  : {RuntimeInformation.FrameworkDescription}");
        // Paths under known user folders appear with tokens such as %APPDATA% instead of the full
        // path.
        sb.AppendLine($"Kurulu yol           : {LogRedaction.Path(AppContext.BaseDirectory)}");
        sb.AppendLine($"Log klasörü          : {LogRedaction.Path(DesktopLog.Directory)}");
        sb.AppendLine($"Köprü (bridge)       : {bridgeState}");
        sb.AppendLine($"Otomatik güncelleme  : {(updaterActive ? "etkin (kurulum)" : "etkin değil (taşınabilir/dev)")}");
        sb.AppendLine($"Güncelleme akışı     : {LogRedaction.Origin(feedUrl)}");
        sb.AppendLine($"Son güncelleme durumu: {lastUpdateStatus}");
        return sb.ToString();
    }

    public static void RevealInExplorer(string path)
    {
        try
        {
            // The /select, switch opens the containing folder with the file highlighted.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"")
            {
                UseShellExecute = true,
            });
        }
        catch
        {
        }
    }

    public static void OpenFolder(string folder)
    {
        try
        {
            // The folder is created first so explorer can open it even before any log has been
            // written.
            Directory.CreateDirectory(folder);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + folder + "\"")
            {
                UseShellExecute = true,
            });
        }
        catch
        {
        }
    }

    /// <summary>
    /// FileShare.ReadWrite lets the copy read a log file that a writer may have open for appending
    /// at the same moment.
    /// </summary>
    private static void CopyShared(string src, string dest)
    {
        using FileStream reader = new(src, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using FileStream writer = new(dest, FileMode.Create, FileAccess.Write, FileShare.None);
        reader.CopyTo(writer);
    }
}
