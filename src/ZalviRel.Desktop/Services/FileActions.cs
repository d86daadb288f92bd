using System.Diagnostics;

namespace ZalviRel.Desktop.Services;

/// <summary>Opens a file with its default program, or shows it in its folder.</summary>
public static class FileActions
{
    public static void Open(string? path, Action<string> setStatus)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            setStatus("Dosya bulunamadı.");
            return;
        }
        Start(new ProcessStartInfo(path) { UseShellExecute = true }, setStatus);
    }

    /// <summary>Explorer selects the file on Windows; elsewhere its folder is opened.</summary>
    public static void RevealInFolder(string? path, Action<string> setStatus)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            setStatus("Dosya bulunamadı.");
            return;
        }
        Start(OperatingSystem.IsWindows()
                ? new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"")
                : new ProcessStartInfo(Path.GetDirectoryName(Path.GetFullPath(path))!) { UseShellExecute = true },
            setStatus);
    }

    private static void Start(ProcessStartInfo psi, Action<string> setStatus)
    {
        try { Process.Start(psi); }
        catch (Exception ex) { setStatus("Açılamadı: " + ex.Message); }
    }
}
