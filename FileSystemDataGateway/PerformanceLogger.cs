/*
 * Builds a list of named probes over the injected caches, queues and repositories, then has a
 * BackgroundTaskRunner call Log on a fixed interval. Each tick samples every probe and writes one
 * information line listing only the metrics whose value moved since the previous tick. Nothing
 * runs until StartLogging is called. DisposeAsync stops the runner and waits for it, and later
 * StartLogging calls throw.
 */
using System.Text;
using Concurrency;
using FileSystemDataGateway.Chunks;
using FileSystemDataGateway.Chunks.DiskCache;
using FileSystemDataGateway.Metadata;
using FileSystemDataGateway.Metadata.Cache;
using FileSystemDataGateway.Metadata.FileNodes;
using FileSystemDataGateway.PreCache;
using Microsoft.Extensions.Logging;

namespace FileSystemDataGateway;

/// <summary>
/// Periodically logs performance statistics.
/// </summary>
/// <remarks>
/// <para>
/// If a metric has a static value for the full span of <see cref="IPerformanceLogger"/>
/// activity, then no performance log entries are added by that metric.
/// </para>
/// </remarks>
public sealed class PerformanceLogger : IPerformanceLogger
{
    /// <summary>
    /// Used when the constructor receives no logInterval.
    /// </summary>
    static readonly TimeSpan DefaultLogInterval = TimeSpan.FromSeconds(20);

    readonly ILogger<PerformanceLogger>    _logger;
    readonly List<Metric>                  _metrics;
    readonly BackgroundTaskRunner          _runner;
    /// <summary>
    /// Lets only the first DisposeAsync stop and dispose the runner, and marks the instance as
    /// disposed for StartLogging.
    /// </summary>
    readonly ThreadSafeFlag                _isDisposed = new();

    public PerformanceLogger(IWritablePartRepository           writablePartRepository,
                             IFlushablePartRepository          flushablePartRepository,
                             IChunkReaderRepository            chunkReaderRepository,
                             IPendingOperations                pendingOperations,
                             IL1Cache                          diskCache,
                             IChunkMemoryCache                 chunkContentMemoryCache,
                             IL1PreCacheWriter                 l1PreCacheWriter,
                             IMetadataReadCache                metadataReadCache,
                             IFileNodeChangeQueueRepository    fileNodeChangeQueueRepository,
                             IFileSystemStatusCheck            fileSystemStatusCheck,
                             IMultipartUploadUrlRepository     uploadUrlRepository,
                             ILogger<PerformanceLogger>        logger,
                             TimeSpan?                         logInterval = null)
    {
        _logger    = logger;
        // The runner is only created here; Log does not run until StartLogging starts it.
        _runner    = new BackgroundTaskRunner(Log, logInterval ?? DefaultLogInterval, _logger);
        // Each name becomes the label in the log line, and each lambda reads its source fresh on
        // every tick. The status enum is cast to int to fit the long-valued metric.
        _metrics   =
            [
                new("wprCount", () => writablePartRepository.Count),
                new("writeMemorySlotsAvailable", () => writablePartRepository.AvailableMemorySlots),

                new("inFlightReadRequestCount", () => chunkReaderRepository.InFlightRequestCount),
                new("diskFlushCacheEntryCount", () => diskCache.FlushCacheEntryCount),
                new("outstandingEdgeOperationCount", () => pendingOperations.Count),
                new("inFlightEdgeOperationCount", () => pendingOperations.InFlightOperationCount),
                new("targetMaxConcurrentEdgeOperations", () => pendingOperations.TargetMaxConcurrentOperations),

                new("chunkContentMemoryCacheCount", () => chunkContentMemoryCache.Count),
                new("l1PreCacheScansInProgress", () => l1PreCacheWriter.PreCacheScansInProgress),

                new("assetCacheFolderChildrenCount", () => metadataReadCache.FolderChildrenCount),
                new("assetCacheNodeCount", () => metadataReadCache.AssetCount),
                new("assetCacheVersionStackCount", () => metadataReadCache.VersionStackCount),
                new("assetCacheEdgeCacheCount", () => metadataReadCache.EdgeCacheCount),

                new("persistParallelism", () => flushablePartRepository.PersistParallelism),
                new("FPRpc", () => flushablePartRepository.PartCount),
                new("FPRPersQCount", () => flushablePartRepository.PersistQueueCount),
                new("FPRPrioQCount", () => flushablePartRepository.PriorityQueueCount),
                new("FNCQActiveCount", () => fileNodeChangeQueueRepository.ActiveQueueCount),
                new("fileSystemStatus", () => (int) fileSystemStatusCheck.GetStatus().UploadStatus),
                new("MPUURChanCount", () => uploadUrlRepository.RequestChannelCount)
            ];
    }

    /// <summary>
    /// On the first tick every Value starts as null, so each metric counts as changed and the first
    /// line lists them all.
    /// </summary>
    void Log()
    {
        var         sb            = new StringBuilder("Performance metrics: ");
        var         hasChanges    = false;

        foreach (var metric in _metrics)
        {
            // Must run for every metric on every tick, even if an earlier one changed, because it
            // also stores the value that the next tick compares against.
            if (metric.RecordNextValue())
            {
                hasChanges = true;
                sb.Append(metric.Name);
                sb.Append(": ");
                sb.Append(metric.Value);
                sb.Append(' ');
            }
        }

        // A tick with no changed metric writes nothing.
        if (hasChanges)
        {
            var message = sb.ToString();
            _logger.LogInformation(message);
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_isDisposed.TrySet())
        {
            // Waits for any running Log to finish before disposing the runner.
            await _runner.TryStopAndWaitAsync();
            _runner.Dispose();
        }
    }

    public void StartLogging()
    {
        // Throws once DisposeAsync has set the flag.
        ObjectDisposedException.ThrowIf(_isDisposed.Value, this);
        _runner.TryStart();
    }

    /// <summary>
    /// Pairs a label with a value getter and remembers the last two samples so changes can be
    /// detected.
    /// </summary>
    record Metric
    {
        readonly Func<long> _getValue;

        public Metric(string name, Func<long> getValue)
        {
            Name      = name;
            _getValue = getValue;
        }

        public string Name      { get; }
        public long?  Value     { get; private set; }
        public long?  LastValue { get; private set; }

        /// <summary>
        /// For example, samples of 3, 3 and 5 return true, then false, then true, because null
        /// differs from 3 on the first call.
        /// </summary>
        public bool RecordNextValue()
        {
            LastValue = Value;
            Value     = _getValue();
            return LastValue != Value;
        }
    }
}
