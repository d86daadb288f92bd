/*
 * WriteLine works under a lock. It takes today's stamp, prunes old files once per day, then asks
 * ResolveTargetPath for the file, which moves to numbered files once the base file reaches the
 * size limit. PruneOldFiles uses TryParseDayStamp to read the day from each file name and deletes
 * files older than the window. Every failure is swallowed so a logging call never throws.
 */
using System.Globalization;
using System.Text;

namespace ZalviRel.Desktop.Diagnostics;

/// <summary>
/// Appends to daily files named zalvirel-yyyyMMdd.log, rolling over to numbered files by size and
/// deleting days past the retention window.
/// </summary>
internal sealed class FileLogWriter
{
    public const string FilePrefix = "zalvirel-";

    private const string FileSuffix = ".log";

    private readonly object _sync = new();
    private readonly int _retentionDays;
    private readonly long _maxBytesPerFile;

    private string _currentDateStamp = "";

    public string Directory { get; }

    /// <summary>
    /// Retention is clamped to at least one day and the per-file limit to at least 64 KiB. The
    /// default limit is 10 MiB.
    /// </summary>
    public FileLogWriter(string? directory = null, int retentionDays = 14, long maxBytesPerFile = 10L * 1024 * 1024)
    {
        Directory = directory ?? DefaultDirectory();
        _retentionDays = Math.Max(1, retentionDays);
        _maxBytesPerFile = Math.Max(64L * 1024, maxBytesPerFile);
    }

    public static string DefaultDirectory()
    {
        string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create);
        return Path.Combine(appData, "DorsaFen", "Sign", "logs");
    }

    public void WriteLine(string line)
    {
        try
        {
            // The lock stops callers sharing one instance from interleaving appends or racing on
            // the date and prune state.
            lock (_sync)
            {
                // Creating the folder on each write restores it if it was deleted while the app
                // runs.
                System.IO.Directory.CreateDirectory(Directory);
                string dateStamp = DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                // A new day resets the prune flag, so pruning runs on the first write of each day
                // in this process.
                if (dateStamp != _currentDateStamp)
                {
                    _currentDateStamp = dateStamp;
                    _prunedForToday = false;
                }

                if (!_prunedForToday)
                {
                    _prunedForToday = true;
                    PruneOldFiles();
                }

                string target = ResolveTargetPath(dateStamp);
                File.AppendAllText(target, line + Environment.NewLine, Encoding.UTF8);
            }
        }
        catch
        {
        }
    }

    private string ResolveTargetPath(string dateStamp)
    {
        string basePath = Path.Combine(Directory, FilePrefix + dateStamp + FileSuffix);
        if (!FileTooBig(basePath))
        {
            return basePath;
        }

        // Size rollover: zalvirel-20240501.1.log, .2.log and so on up to .999; if all are full,
        // writing returns to the base file.
        for (int i = 1; i < 1000; i++)
        {
            string candidate = Path.Combine(Directory, $"{FilePrefix}{dateStamp}.{i}{FileSuffix}");
            if (!FileTooBig(candidate))
            {
                return candidate;
            }
        }

        return basePath;
    }

    private bool FileTooBig(string path)
    {
        try
        {
            // A file that cannot be checked counts as not too big, so writing goes on to it rather
            // than failing.
            return File.Exists(path) && new FileInfo(path).Length >= _maxBytesPerFile;
        }
        catch
        {
            return false;
        }
    }

    private bool _prunedForToday;

    private void PruneOldFiles()
    {
        try
        {
            // Example with 14 days of retention: the cutoff is 14 days before today. A file
            // stamped 15 days ago is deleted, while one stamped exactly 14 days ago is kept
            // because the test is strictly earlier.
            DateTime cutoffDay = DateTime.Now.Date.AddDays(-_retentionDays);
            // The pattern also matches rollover files, whose day stamp sits in the same place, so
            // they are pruned along with their day.
            foreach (string file in System.IO.Directory.EnumerateFiles(Directory, FilePrefix + "*" + FileSuffix))
            {
                string name = Path.GetFileName(file);
                if (!TryParseDayStamp(name, out DateTime day))
                {
                    continue;
                }

                if (day < cutoffDay)
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch
                    {
                    }
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Reads the eight characters right after the prefix as yyyyMMdd. Names without the prefix,
    /// names that are too short, or stamps that are not valid dates return false and are left alone
    /// by pruning.
    /// </summary>
    internal static bool TryParseDayStamp(string fileName, out DateTime day)
    {
        day = default;
        if (!fileName.StartsWith(FilePrefix, StringComparison.Ordinal))
        {
            return false;
        }

        if (fileName.Length < FilePrefix.Length + 8)
        {
            return false;
        }

        string stamp = fileName.Substring(FilePrefix.Length, 8);
        return DateTime.TryParseExact(stamp, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out day);
    }
}
