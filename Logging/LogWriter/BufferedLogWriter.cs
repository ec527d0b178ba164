/*
 * Buffers log lines in memory and writes them from background tasks to a size-capped, rotating
 * file. WriteLine only enqueues. A flush runner drains the queue into the active file on each
 * interval. A rotate runner periodically gzips the active file, switches to a new path and deletes
 * archives past the expiry. Flushing and rotation both hold a one-slot semaphore, so they never
 * overlap on the file, the path or the byte count. When the queue is full, new lines are counted
 * and dropped, and the count is reported before the next accepted line. DisposeAsync stops both
 * runners, then flushes one last time.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text;
using Concurrency;
using DateTimeSupport;
using DiskSupport;
using Microsoft.Extensions.Logging.Abstractions;
using Prelude;

namespace Logging.LogWriter;

public sealed class BufferedLogWriter : IAsyncDisposable, ILogWriter
{
    /// <summary>
    /// Archives are enqueued in rotation order, so the oldest is at the head; expiry only inspects
    /// the head.
    /// </summary>
    private readonly ConcurrentQueue<(
        string CompressedFilePath,
        DateTimeOffset CreatedAt
    )> _rotatedLogFiles = new();

    private readonly ConcurrentQueue<string> _messageInputQueue = new();
    /// <summary>
    /// One slot, held by both flushing and rotation, guards the active file, its path and the
    /// written byte count.
    /// </summary>
    private readonly SemaphoreSlim _logFileLock = new(1);
    private readonly CancellationTokenSource _cancellationTokenSource = new();

    public readonly BackgroundTaskRunner FlushMessageRunner;
    public readonly BackgroundTaskRunner RotateLogRunner;

    private string _activeLogFilePath;
    private readonly IDiskOperations _diskOperations;
    private readonly ITimeSource _timeSource;

    private readonly LogConfig _logConfig;
    private readonly long _maxLogFileSizeInBytes;
    private readonly TimeSpan _expireOlderThan;

    private DateTimeOffset _activeLogFileCreatedAt;
    /// <summary>
    /// Counts bytes written to the active file and resets to zero on each rotation.
    /// </summary>
    private long _bytesWritten;

    public long MaxBufferedMessages { get; }
    private long _skippedMessages;

    public BufferedLogWriter(
        IDiskOperations diskOperations,
        LogConfig logConfig,
        ITimeSource timeSource,
        TimeSpan? flushInterval = null,
        TimeSpan? rotateInterval = null,
        TimeSpan? expireOlderThan = null,
        long? maxLogFileSizeInBytes = null,
        long? maxBufferedMessages = null
    )
    {
        this._diskOperations = diskOperations;
        this._timeSource = timeSource;
        this._logConfig = logConfig;
        // Defaults: 1 GB file cap, 7-day expiry, 10,000 buffered lines, a flush each second and a
        // rotation every 10 minutes.
        _maxLogFileSizeInBytes = maxLogFileSizeInBytes ?? ByteSize.FromGigaBytes(1);
        _expireOlderThan = expireOlderThan ?? TimeSpan.FromDays(7);
        MaxBufferedMessages = maxBufferedMessages ?? 10_000;

        var now = _timeSource.Now();
        _activeLogFilePath = _logConfig.GetLogPath(now);
        _activeLogFileCreatedAt = now;

        FlushMessageRunner = new BackgroundTaskRunner(
            FlushMessagesAsync,
            flushInterval ?? TimeSpan.FromSeconds(1),
            NullLogger.Instance
        );
        RotateLogRunner = new BackgroundTaskRunner(
            async () =>
            {
                using (await this._logFileLock.AcquireSlotAsync())
                {
                    this.RotateActiveLogFile();
                }
            },
            rotateInterval ?? TimeSpan.FromMinutes(10),
            NullLogger.Instance
        );

        FlushMessageRunner.TryStart();
        RotateLogRunner.TryStart();
    }

    public async ValueTask DisposeAsync()
    {
        // A second dispose returns here without doing anything.
        if (_cancellationTokenSource.IsCancellationRequested)
        {
            return;
        }

        _cancellationTokenSource.Cancel();
        // The runners are stopped first, then the queue is drained once more so lines queued after
        // the last timed flush still reach the file.
        await FlushMessageRunner.TryStopAndWaitAsync();
        await RotateLogRunner.TryStopAndWaitAsync();
        await FlushMessagesAsync();
        FlushMessageRunner.Dispose();
        RotateLogRunner.Dispose();
    }

    public string GetActiveLogFilePath() => _activeLogFilePath;

    public void WriteLine(string message)
    {
        // After disposal every WriteLine throws ObjectDisposedException.
        ObjectDisposedException.ThrowIf(_cancellationTokenSource.IsCancellationRequested, this);

        if (_messageInputQueue.Count >= MaxBufferedMessages)
        {
            Interlocked.Increment(ref _skippedMessages);
            return;
        }

        // CompareExchange lets only the writer that resets the counter report it. If two writers
        // both read 5 skipped lines, only one enqueues the "skipped 5" line.
        var skippedMessages = _skippedMessages;

        if (
            skippedMessages > 0
            && Interlocked.CompareExchange(ref _skippedMessages, 0, skippedMessages)
                == skippedMessages
        )
        {
            _messageInputQueue.Enqueue($"Log rate limit skipped {skippedMessages}");
        }

        _messageInputQueue.Enqueue(message);
    }

    private async Task FlushMessagesAsync()
    {
        using (await _logFileLock.AcquireSlotAsync())
        {
            // Created on every flush, so a missing run directory is restored before the file is
            // opened.
            Directory.CreateDirectory(_logConfig.CurrentRunLogDirectoryPath);
            await using (
                var logFileStream = _diskOperations.Open(
                    GetActiveLogFilePath(),
                    FileMode.Append,
                    FileAccess.Write,
                    FileShare.ReadWrite
                )
            )
            {
                // Draining stops when the queue is empty or the size cap is reached; any remaining
                // lines wait for the next flush.
                while (_messageInputQueue.TryDequeue(out string? message))
                {
                    var bytes = Encoding.UTF8.GetBytes(message + "\n");
                    logFileStream.Stream.Write(bytes);
                    _bytesWritten += bytes.Length;

                    // With a 1,000-byte cap and 990 bytes written, a 20-byte line brings the total
                    // to 1,010 and stays in this file before rotation. The stream is closed first
                    // so rotation can read and delete the file.
                    if (_bytesWritten >= _maxLogFileSizeInBytes)
                    {
                        logFileStream.Stream.Close();
                        RotateActiveLogFile();
                        break;
                    }
                }
            }
        }
    }

    private void RotateActiveLogFile()
    {
        // With no file yet, the path and creation time stay unchanged, but expired archives are
        // still removed.
        if (File.Exists(_activeLogFilePath))
        {
            var currentLogFilePath = _activeLogFilePath;
            var currentLogFileCreatedAt = _activeLogFileCreatedAt;

            var now = _timeSource.Now();
            _activeLogFilePath = _logConfig.GetLogPath(now);
            _activeLogFileCreatedAt = now;

            // The archive is written as the old path plus ".gz" before the uncompressed file is
            // deleted.
            WriteCompressedLogFile(currentLogFilePath);
            File.Delete(currentLogFilePath);

            _bytesWritten = 0;
            _rotatedLogFiles.Enqueue((currentLogFilePath + ".gz", currentLogFileCreatedAt));
        }

        DeleteExpiredLogFiles();
    }

    private void DeleteExpiredLogFiles()
    {
        var now = _timeSource.Now();

        while (_rotatedLogFiles.TryPeek(out var rotatedLogFile))
        {
            // The loop stops at the first unexpired archive. An archive exactly at the expiry age
            // is kept.
            if (now - rotatedLogFile.CreatedAt <= _expireOlderThan)
            {
                break;
            }

            _rotatedLogFiles.TryDequeue(out _);
            if (File.Exists(rotatedLogFile.CompressedFilePath))
            {
                File.Delete(rotatedLogFile.CompressedFilePath);
            }
        }
    }

    private void WriteCompressedLogFile(string filePath)
    {
        var compressedFilePath = filePath + ".gz";

        using (
            var readStream = _diskOperations.Open(
                filePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite
            )
        )
        using (
            var writeStream = _diskOperations.Open(
                compressedFilePath,
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.ReadWrite
            )
        )
        using (var gzipStream = new GZipStream(writeStream.Stream, CompressionLevel.Optimal))
        {
            readStream.Stream.CopyTo(gzipStream);
            gzipStream.Flush();
            writeStream.Stream.Flush();
        }
    }
}
