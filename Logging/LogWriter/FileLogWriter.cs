/*
 * Writes each line directly to one file, opening it in append mode on every call and creating its
 * directory first, with no buffering between calls.
 */
using DiskSupport;

namespace Logging.LogWriter;

public sealed class FileLogWriter(IDiskOperations diskOperations, string logFileName)
    : ILogWriter
{
    public void WriteLine(string message)
    {
        var directoryName = Path.GetDirectoryName(logFileName);
        // A bare file name has no directory part, so no directory is created.
        if (!string.IsNullOrEmpty(directoryName))
        {
            Directory.CreateDirectory(directoryName);
        }

        using var stream = diskOperations.Open(
            logFileName,
            FileMode.Append,
            FileAccess.Write,
            FileShare.ReadWrite
        );
        using var streamWriter = new StreamWriter(stream.Stream);

        streamWriter.Write(message + "\n");
    }
}
