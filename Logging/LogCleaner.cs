/*
 * Deletes log directories left by earlier runs under a root directory. Only subdirectories other
 * than the current run's, whose names start with the log prefix, are considered. The rest of the
 * name is parsed as a log-format timestamp or, failing that, as a yyyy.MM.dd date. A timestamped
 * directory is removed only if its own time has expired and every entry inside is an expired log
 * file. A dated directory is removed only if it holds just the single shell-extension log and its
 * date has expired. Any exception ends the sweep and is logged, not thrown.
 */
using System.Globalization;
using DateTimeSupport;
using Microsoft.Extensions.Logging;

namespace Logging;

public static class LogCleaner
{
    public static void CleanOldLogDirectories(
        string logDirectoryRootPath,
        string currentRunLogDirectoryPath,
        ITimeSource timeSource,
        ILogger logger,
        TimeSpan? expireOlderThan = null
    )
    {
        try
        {
            if (!Directory.Exists(logDirectoryRootPath))
            {
                return;
            }

            foreach (var dirPath in Directory.GetDirectories(logDirectoryRootPath))
            {
                // This is a plain string comparison, so the current path must match the form
                // Directory.GetDirectories returns.
                if (dirPath == currentRunLogDirectoryPath)
                {
                    continue;
                }

                var dirName = Path.GetFileName(dirPath);
                if (!dirName.StartsWith("lanleriofs."))
                {
                    continue;
                }

                var timestampStr = dirName["lanleriofs.".Length..];
                if (timestampStr.TryParseLogFormat(out var dirTimestamp))
                {
                    // The directory timestamp is checked first, so contents are scanned only for
                    // expired directories.
                    if (
                        IsExpired(timeSource, expireOlderThan, dirTimestamp)
                        && !ContainsForeignOrRecentFiles(dirPath, expireOlderThan, timeSource)
                    )
                    {
                        Directory.Delete(dirPath, true);
                    }

                    // A name that parses as a log-format timestamp never falls through to the date
                    // check.
                    continue;
                }

                // The list pattern matches exactly one entry; an empty directory or one with
                // several entries is kept.
                if (
                    TryParseShellExtLogDirTimestamp(timestampStr, out var shellExtTimestamp)
                    && Directory.EnumerateFileSystemEntries(dirPath).ToList() is
                    [var singleEntryName]
                    && Path.GetFileName(singleEntryName) == "lanleriofs.shell-ext.log"
                    && IsExpired(timeSource, expireOlderThan, shellExtTimestamp)
                )
                {
                    Directory.Delete(dirPath, true);
                }
            }
        }
        catch (Exception e)
        {
            logger.LogError(e, "Failed to clean up old logs");
        }
    }

    // If there are any files in the directory that don't match the log format, we can assume the
    // directory contains more than just log files, and we won't delete it.
    private static bool ContainsForeignOrRecentFiles(
        string dirPath,
        TimeSpan? expireOlderThan,
        ITimeSource timeSource
    )
    {
        foreach (var file in Directory.GetFileSystemEntries(dirPath))
        {
            var fileName = Path.GetFileName(file);
            if (!fileName.StartsWith("lanleriofs."))
            {
                return true;
            }

            // Stripping ".gz" and then ".log" reduces both a plain and a compressed log name to
            // one ending in its timestamp.
            if (fileName.EndsWith(".gz"))
            {
                fileName = fileName[..^3];
            }

            if (fileName.EndsWith(".log"))
            {
                fileName = fileName[..^4];
            }

            // The last 23 characters are taken as the timestamp. A shorter name, an unparsable one
            // or an unexpired one keeps the directory. Subdirectories are entries too and are
            // judged the same way.
            if (
                fileName.Length < 23
                || !fileName[^23..].TryParseLogFormat(out var fileTimestamp)
                || !IsExpired(timeSource, expireOlderThan, fileTimestamp)
            )
            {
                return true;
            }
        }

        // An empty directory returns false, so an expired empty directory is deleted.
        return false;
    }

    private static bool IsExpired(
        ITimeSource timeSource,
        TimeSpan? expireOlderThan,
        DateTimeOffset timestamp
    )
    {
        // The default is 7 days. The comparison is strict, so a timestamp exactly 7 days old is
        // kept.
        var expireTime = expireOlderThan ?? TimeSpan.FromDays(7);
        return (timeSource.Now() - timestamp) > expireTime;
    }

    /// <summary>
    /// AssumeUniversal makes the date midnight UTC of that day, so by default the directory expires
    /// just over seven days after that midnight.
    /// </summary>
    private static bool TryParseShellExtLogDirTimestamp(string input, out DateTimeOffset result) =>
        DateTimeOffset.TryParseExact(
            input,
            "yyyy.MM.dd",
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal,
            out result
        );
}
