/*
 * Keeps one PrefetchMarker per file identity. RecordRead computes the last chunk a read touches,
 * then either creates a marker or updates the existing one in place, and returns it. A background
 * runner fires every 15 minutes and removes markers whose last access is older than the inactivity
 * limit, one hour unless the constructor is given another.
 */
using ConfigurationSupport;
using Concurrency;
using DateTimeSupport;
using FileSystemDataGateway.Metadata;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;


namespace FileSystemDataGateway.Chunks.PreFetcher;

public class PreFetchMarkers : IPreFetchMarkers, IAsyncDisposable {
    public BackgroundTaskRunner BackgroundCleanupRunner { get; }

    public PreFetchMarkers(AppConfig appConfig, ChunkConfig config, ITimeSource timeSource, ILogger<PreFetchMarkers> logger, 
            TimeSpan? maxMarkerInactivity = null) {
        _config = config;
        _successiveReadScoreThreshold = appConfig.SuccessiveReadScoreThreshold;
        _maxSuccessiveReadScore = appConfig.MaxSuccessiveReadScore;
        _maxMarkerInactivity = maxMarkerInactivity ?? TimeSpan.FromHours(1);
        
        var runnerFrequency = TimeSpan.FromMinutes(15);
        _timeSource = timeSource;

        BackgroundCleanupRunner = new(Cleanup, runnerFrequency, logger);
        BackgroundCleanupRunner.TryStart();
    }

    public async ValueTask DisposeAsync() {
        // The runner is stopped and awaited before being disposed, so no cleanup pass runs against
        // a disposed runner.
        await BackgroundCleanupRunner.TryStopAndWaitAsync();
        BackgroundCleanupRunner.Dispose();
    }

    public PrefetchMarker RecordRead(ReadEvent readEvent) {
        ulong newReadChunkOffset = EndOfReadChunkIndex(readEvent);

        return _readMarkers.AddOrUpdate(readEvent.FileIdentity, 
            _ => new PrefetchMarker(readEvent, newReadChunkOffset, _timeSource, 
                _successiveReadScoreThreshold, _maxSuccessiveReadScore), 
            (_, currentMarker) => {
                // The existing marker is mutated and returned as the same instance, so references
                // handed out earlier see the update.
                currentMarker.Update(readEvent, newReadChunkOffset);
                return currentMarker;
            });
    }

    public bool TryGetMarker(IFileNodeIdentity fileNodeIdentity, [NotNullWhen(true)] out PrefetchMarker? marker) {
        return _readMarkers.TryGetValue(fileNodeIdentity, out marker);
    }


    private Task Cleanup() {
        // Deletes prefetch markers that are inactive for too long.
        foreach (var keyValue in _readMarkers.ToList()) {
            TimeSpan inactivity = _timeSource.UtcNow() - keyValue.Value.LastAccessTime;
            if (_maxMarkerInactivity is { } markerTimeout && inactivity > markerTimeout)
                _readMarkers.TryRemove(keyValue);
        }

        return Task.CompletedTask;
    }


    public void Clear() {
        _readMarkers.Clear();
    }

    private ulong EndOfReadChunkIndex(ReadEvent readEvent) {
        ulong lengthOffset = readEvent.Offset + readEvent.Length - 1;
        ulong maxChunkIndex = readEvent.SourceChunkCount - 1;
        // Example: MaxByteSize 4, Offset 6, Length 4 gives last byte 9, so chunk 2. The result is
        // clamped to the last chunk index, SourceChunkCount - 1.
        ulong chunkIndex = lengthOffset / (ulong) _config.MaxByteSize;
        return Math.Min(maxChunkIndex, chunkIndex);
    }

    private readonly ChunkConfig _config;
    private readonly ConcurrentDictionary<IFileNodeIdentity, PrefetchMarker> _readMarkers = new();
    private readonly int _successiveReadScoreThreshold;
    private readonly int _maxSuccessiveReadScore;
    private readonly TimeSpan? _maxMarkerInactivity;
    private readonly ITimeSource _timeSource;
}
