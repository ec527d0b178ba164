using Concurrency;
using FileSystemDataGateway.ResumableUploads;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace FileSystemDataGateway.Metadata.FileNodes;

/// <summary>
/// Creates and deletes UploadIntent files. Handles duplicates and locking to avoid race conditions around duplicate
/// consumer calls and a delete trying to remove an intent not yet committed.
/// </summary>
internal sealed class UploadIntentManager : IUploadIntentManager, IDisposable
{
    /// <summary>
    /// Upper bound on how long DrainAndCloseAllAsync waits for queued intents to be consumed.
    /// </summary>
    private static readonly TimeSpan DrainTimeout = TimeSpan.FromSeconds(5);

    private readonly IUploadIntentRepository _intentRepo;
    private readonly IApplicationShutdownSignal _shutdownSignal;
    private readonly ILogger _logger;
    private readonly ConcurrentQueueChannel<UploadIntent> _queue;

    /// <summary>
    /// Counts intents enqueued but not yet consumed.
    /// </summary>
    public bool HasQueuedIntent => _queue.Count > 0;

    // Lock for creation and deletion: single worker consuming from queue shouldn't have conflicts, but there are
    // multiple areas that could request deletion.
    // In particular "resume" can cause some weird conditions
    private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);

    // Tracks all FNIDs after or before the consumer hits them
    private readonly ConcurrentSet<string> _fileNodeIdsEnqueuedAsIntent = [];

    // Tracks FNIDs that have been created on disk due to processing enqueue intent
    private readonly ConcurrentSet<string> _fileNodeIdsWithPendingIntent = [];

    public UploadIntentManager(
        IUploadIntentRepository intentRepo,
        IApplicationShutdownSignal shutdownSignal,
        ILogger logger)
    {
        _intentRepo = intentRepo;
        _shutdownSignal = shutdownSignal;
        _logger = logger;
        _queue = new ConcurrentQueueChannel<UploadIntent>(ConsumeAsync, logger);
    }

    public void TryEnqueueIntent(string fileNodeId, string pathWhenOpened)
    {
        // Only the first enqueue for a file node id is accepted. Later ones are dropped until
        // DeleteIntentAsync removes the id from this set.
        if (!_fileNodeIdsEnqueuedAsIntent.TryAdd(fileNodeId))
        {
            return;
        }

        var intent = new UploadIntent
        {
            FileNodeId = fileNodeId,
            PathWhenOpened = pathWhenOpened,
        };

        _queue.Enqueue(intent);
    }

    /// <summary>
    /// Deletes the intent file for <paramref name="fileNodeId"/>, waiting for any in-flight
    /// <see cref="ConsumeAsync"/> creation to finish first.
    /// </summary>
    public async Task DeleteIntentAsync(string fileNodeId, CancellationToken token)
    {
        // Waits on the same gate as ConsumeAsync, so a creation already in progress finishes
        // before its file is deleted.
        await _gate.WaitAsync(token);
        try
        {
            _intentRepo.DeleteIntent(fileNodeId);
            // Both sets are cleared, so a later TryEnqueueIntent for the same id is accepted and
            // written again.
            _fileNodeIdsWithPendingIntent.Remove(fileNodeId);
            _fileNodeIdsEnqueuedAsIntent.Remove(fileNodeId);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Deletes the intent file for <paramref name="fileNodeId"/> unless the application is shutting down. 
    /// LOCKS: Keeps the intent file alive across a clean-but-incomplete shutdown so the next run's startup
    /// recovery can re-detect and complete the in-flight op (uploads and process-restart op recovery are
    /// separate guarantees); a real success/failure path always races ahead of the flag flip and is unaffected.
    /// </summary>
    public Task DeleteIntentUnlessShuttingDownAsync(string fileNodeId, CancellationToken token)
    {
        if (_shutdownSignal.IsShuttingDown)
        {
            _logger.LogTrace("Skipping intent file deletion because the app is shutting down. FNID: {FileNodeId}",
                fileNodeId);
            return Task.CompletedTask;
        }

        return DeleteIntentAsync(fileNodeId, token);
    }

    public async Task DrainAndCloseAllAsync()
    {
        try
        {
            // On timeout WaitAsync throws a TimeoutException. The catch below also swallows any
            // other failure and carries on.
            await _queue.WaitUntilEmptyAsync().WaitAsync(DrainTimeout);
        }
        catch
        {
            _logger.LogWarning("Timed out waiting to empty upload intents queue. Count: {}", _queue.Count);
        }

        // Delete all intents not already deleted
        foreach (var pendingFileNodeId in _fileNodeIdsWithPendingIntent)
        {
            // While shutting down each deletion is skipped and the intent files stay on disk, but
            // the set is still cleared afterwards.
            await DeleteIntentUnlessShuttingDownAsync(pendingFileNodeId, CancellationToken.None);
        }

        _fileNodeIdsWithPendingIntent.Clear();
    }


    public void Dispose()
    {
        _queue.Dispose();
    }

    // LOCKS: The overall creation of intent files only works because there is a single worker consuming from the queue
    private async Task ConsumeAsync(UploadIntent intent, CancellationToken token)
    {
        await _gate.WaitAsync(token);
        try
        {
            // A second guard against duplicates: if the id is already present, no second intent
            // file is created.
            if (!_fileNodeIdsWithPendingIntent.TryAdd(intent.FileNodeId))
            {
                return; // Already exists, more than one file handle on same file
            }

            _intentRepo.CreateIntent(intent.FileNodeId, intent.PathWhenOpened);
        }
        finally
        {
            _gate.Release();
        }
    }
}
