/*
 * Covers the buffered log writer and the cleanup of old run folders. BufferedLogWriter runs behind
 * an AppLoggerProvider logger with a short flush interval and a 1000-byte file limit, so one long
 * line forces a size rotation into gzip. LogCleaner runs over run folders named with timestamps
 * from now back to 10 days.
 */
using System.IO.Compression;
using DateTimeSupport;
using DiskSupport;
using Logging;
using Logging.LogWriter;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Tests.Foundation;

public sealed class LoggingTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("foundation-logs-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task BufferedLogWriter_WritesLines_AndRotatesAFullFileToGzip()
    {
        var runDir = Path.Combine(_dir, "lanleriofs.run");
        // SteppingTimeSource gives every file a distinct timestamped name. The hour-long rotate
        // interval, plus stopping its runner below, leaves size as the only trigger for rotation.
        var writer = new BufferedLogWriter(DiskOperations.Instance, new LogConfig(runDir), new SteppingTimeSource(),
            flushInterval: TimeSpan.FromMilliseconds(20), rotateInterval: TimeSpan.FromHours(1), maxLogFileSizeInBytes: 1000);
        var logger = new AppLoggerProvider(writer).CreateLogger("Tests.Foundation");
        string[] Files(string pattern) => Directory.Exists(runDir) ? Directory.GetFiles(runDir, pattern) : [];
        await writer.RotateLogRunner.TryStopAndWaitAsync(); // only the size limit rotates in this test

        logger.LogInformation("hello {Name}", "world");
        await ConcurrencyTests.WaitUntil(() => File.Exists(writer.GetActiveLogFilePath())
            && File.ReadAllText(writer.GetActiveLogFilePath()).Contains("hello world"));
        // The category Tests.Foundation shows as its initials, T.F. The timestamp is in UTC with a
        // Z, and each line ends in a single newline.
        Assert.Matches(@"^info \[\d{4}-\d\d-\d\dT[\d:.]+Z\] \[T\.F\] hello world\n$", File.ReadAllText(writer.GetActiveLogFilePath()));

        // 1200 characters exceed the 1000-byte limit. The active file, which still holds the hello
        // line, is rotated to gzip.
        logger.LogWarning(new string('x', 1200));
        await ConcurrencyTests.WaitUntil(() => Files("*.gz").Any(gz => Unzip(gz).Contains("xxxx")));
        await writer.DisposeAsync();

        // The gzip with the long line also holds the first line, and no remaining .log has it. So
        // rotation took the text out of the .log files rather than leaving a copy.
        var rotated = Files("*.gz").Select(Unzip).Single(text => text.Contains("xxxx"));
        Assert.Contains("hello world", rotated);
        Assert.All(Files("*.log"), log => Assert.DoesNotContain("hello world", File.ReadAllText(log)));
    }

    [Fact]
    public void LogCleaner_RemovesExpiredRunFolders_AndKeepsCurrentRecentAndForeignOnes()
    {
        var old = DateTimeOffset.UtcNow.AddDays(-8).ToLogFormat();
        var older = DateTimeOffset.UtcNow.AddDays(-9).ToLogFormat();
        var oldest = DateTimeOffset.UtcNow.AddDays(-10).ToLogFormat();
        // The cleaner removes the 8-day-old run folder with a lanleriofs log. It spares the 9-day
        // folder holding only notes.txt, the 10-day folder passed as current, and today's empty
        // one.
        var expired = RunFolder(old, $"lanleriofs.123.{old}.log");
        var foreign = RunFolder(older, "notes.txt");
        var current = RunFolder(oldest, $"lanleriofs.123.{oldest}.log");
        var recent = RunFolder(DateTimeOffset.UtcNow.ToLogFormat(), null);

        LogCleaner.CleanOldLogDirectories(_dir, current, SystemTimeSource.Instance, NullLogger.Instance);

        Assert.False(Directory.Exists(expired));
        Assert.True(Directory.Exists(foreign));
        Assert.True(Directory.Exists(current));
        Assert.True(Directory.Exists(recent));
    }

    /// <summary>
    /// Creates a lanleriofs.&lt;timestamp&gt; folder under the test folder, with one file in it
    /// unless file is null, and returns its full path.
    /// </summary>
    private string RunFolder(string timestamp, string? file)
    {
        var path = Directory.CreateDirectory(Path.Combine(_dir, "lanleriofs." + timestamp)).FullName;
        if (file != null) File.WriteAllText(Path.Combine(path, file), "log");
        return path;
    }

    private static string Unzip(string path)
    {
        using var gzip = new GZipStream(File.OpenRead(path), CompressionMode.Decompress);
        return new StreamReader(gzip).ReadToEnd();
    }

    // Each reading is one second later, so every log file gets its own name.
    private sealed class SteppingTimeSource : ITimeSource
    {
        /// <summary>
        /// Incremented atomically, so readings taken at the same moment still each get their own
        /// second.
        /// </summary>
        private long _seconds;
        public TimeProvider TimeProvider => TimeProvider.System;
        /// <summary>
        /// Starts 55 years after the Unix epoch and adds one second per call, so the first reading
        /// is epoch plus 55 years plus 1 s.
        /// </summary>
        public DateTimeOffset UtcNow() => DateTimeOffset.UnixEpoch.AddYears(55).AddSeconds(Interlocked.Increment(ref _seconds));
        public DateTimeOffset Now() => UtcNow();
    }
}
