/*
 * Builds log file paths in the current run's directory from the prefix, the process ID and a
 * formatted timestamp.
 */
using DateTimeSupport;

namespace Logging;

public record LogConfig(string CurrentRunLogDirectoryPath)
{
    private readonly string _logPrefix = $"lanleriofs.{Environment.ProcessId}";

    public string CurrentRunLogDirectoryPath { get; init; } = CurrentRunLogDirectoryPath;

    public string GetLogPath(DateTimeOffset timestamp)
    {
        var dateStr = timestamp.ToLogFormat();
        // For example, process 42 yields "<prefix>.42.<timestamp>.log".
        var logFileName = _logPrefix + "." + dateStr + ".log";
        return Path.Combine(CurrentRunLogDirectoryPath, logFileName);
    }
}
