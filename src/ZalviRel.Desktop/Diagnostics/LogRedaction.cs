/*
 * Shortens or masks identifying values before they reach a log line or the diagnostic text. Each
 * method returns a fixed marker for null or blank input, trims the value and caps its length with
 * an ellipsis. Path instead swaps a leading known user folder for an environment-style token.
 */
namespace ZalviRel.Desktop.Diagnostics;

internal static class LogRedaction
{
    public const string None = "(none)";
    public const string NoCommonName = "(CN yok)";

    public static string SessionId(string? sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            return None;
        }

        string trimmed = sessionId.Trim();
        // Example: "abcdef123456" becomes "abcdef12…". Ids of eight characters or fewer are kept
        // whole.
        return trimmed.Length <= 8 ? trimmed : trimmed[..8] + "…";
    }

    public static string CertCommonName(string? subject)
    {
        if (string.IsNullOrWhiteSpace(subject))
        {
            return None;
        }

        // Takes the first comma-separated part that starts with CN=, in any letter case, so
        // "O=Org, CN=Example" gives "Example". A subject with no such part, or an empty value
        // after it, gives the no-CN marker.
        string? cn = subject
            .Split(',')
            .Select(p => p.Trim())
            .FirstOrDefault(p => p.StartsWith("CN=", StringComparison.OrdinalIgnoreCase));
        if (cn == null)
        {
            return NoCommonName;
        }

        string value = cn.Substring(3).Trim();
        return value.Length == 0 ? NoCommonName : Cap(value, 80);
    }

    public static string Origin(string? origin)
        => string.IsNullOrWhiteSpace(origin) ? None : Cap(origin.Trim(), 120);

    public static string FileName(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return None;
        }

        try
        {
            return Cap(System.IO.Path.GetFileName(path.Trim()), 80);
        }
        catch
        {
            return None;
        }
    }

    public static string Path(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return None;
        }

        string normalized = path.Trim();
        // The first matching folder wins, so the application data folders are tried before the
        // user profile. Empty prefixes are skipped because every string starts with an empty
        // string.
        foreach ((string prefix, string token) in KnownFolders())
        {
            if (!string.IsNullOrEmpty(prefix) &&
                normalized.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return token + normalized.Substring(prefix.Length);
            }
        }

        return normalized;
    }

    private static IEnumerable<(string Prefix, string Token)> KnownFolders()
    {
        yield return (FolderOrEmpty(Environment.SpecialFolder.LocalApplicationData), "%LOCALAPPDATA%");
        yield return (FolderOrEmpty(Environment.SpecialFolder.ApplicationData), "%APPDATA%");
        yield return (FolderOrEmpty(Environment.SpecialFolder.DesktopDirectory), "%DESKTOP%");
        yield return (FolderOrEmpty(Environment.SpecialFolder.UserProfile), "%USERPROFILE%");
    }

    /// <summary>
    /// Keeps max - 1 characters plus the ellipsis, so the result is at most max long. A
    /// 100-character value capped at 80 keeps 79 characters.
    /// </summary>
    private static string Cap(string value, int max)
        => value.Length <= max ? value : value[..(max - 1)] + "…";

    /// <summary>
    /// Returns an empty string when the folder cannot be resolved, and Path then skips that entry.
    /// </summary>
    internal static string FolderOrEmpty(Environment.SpecialFolder folder)
    {
        try
        {
            return Environment.GetFolderPath(folder);
        }
        catch
        {
            return "";
        }
    }
}
