/*
 * Reports a drive's upload status, the data left to upload and its errors. It also keeps a marker
 * file on disk while upload work is queued, so that an interrupted run can be detected at the next
 * start. A background runner polls the change queue and the pending-op repository, creating the
 * marker when work is queued and deleting it when none is. CheckForForcibleShutdown turns a
 * leftover marker into an UploadInterrupted error. It must run before StartUploadStatusCheck,
 * because the runner's first idle tick deletes the marker. GetStatus and IsSettled combine state
 * from several repositories, and once SuppressErrors is called, GetErrors returns nothing.
 */
using Concurrency;
using ConfigurationSupport;
using DateTimeSupport;
using FileSystemDataGateway.Chunks;
using FileSystemDataGateway.Drives;
using FileSystemDataGateway.Errors;
using FileSystemDataGateway.Metadata;
using FileSystemDataGateway.Metadata.FileNodes;
using FileSystemDataGateway.ResumableUploads;
using Microsoft.Extensions.Logging;
using Prelude;

namespace FileSystemDataGateway;

public class FileSystemStatusCheck : IFileSystemStatusCheck, IAsyncDisposable
{
    private readonly IWritablePartRepository    _writablePartRepository;
    private readonly IFileNodeChangeQueueRepository _fileNodeChangeQueueRepository;
    private readonly IFlushablePartRepository   _flushablePartRepository;
    private readonly IResumableUploadOrchestrator _resumableUploadOrchestrator;
    private readonly IPendingOperations         _pendingOperations;
    private readonly IResumablePendingOpRepository _pendingOpRepository;
    private readonly FileSystemErrorsRepository _errorsRepo;
    private readonly ITimeSource                _timeSource;
    private readonly ILogger<FileSystemStatusCheck> _logger;
    private readonly string                     _uploadInterruptedMarkerPath;

    /// <summary>
    /// Set once by SuppressErrors, and nothing in this class clears it again.
    /// </summary>
    private readonly ThreadSafeFlag _suppressErrors = new();
    
    internal readonly BackgroundTaskRunner UploadStatusCheckRunner;
    public   bool IsUploadStatusCheckRunnerActive => UploadStatusCheckRunner.IsRunnerActive;

    public FileSystemStatusCheck(
        IWritablePartRepository     writablePartRepository,
        IFileNodeChangeQueueRepository fileNodeChangeQueueRepository,
        IFlushablePartRepository    flushablePartRepository,
        IResumableUploadOrchestrator resumableUploadOrchestrator,
        IPendingOperations          pendingOperations,
        IResumablePendingOpRepository pendingOpRepository,
        FileSystemErrorsRepository  errorsRepo,
        ITimeSource                 timeSource,
        AppConfig                   appConfig,
        DriveConfig                 driveConfig,
        ILogger<FileSystemStatusCheck> logger,
        TimeSpan?                   uploadStatusCheckInterval = null)
    {
        _writablePartRepository     = writablePartRepository;
        _fileNodeChangeQueueRepository = fileNodeChangeQueueRepository;
        _flushablePartRepository    = flushablePartRepository;
        _resumableUploadOrchestrator = resumableUploadOrchestrator;
        _pendingOperations          = pendingOperations;
        _pendingOpRepository        = pendingOpRepository;
        _errorsRepo                 = errorsRepo;
        _timeSource                 = timeSource;
        _logger                     = logger;
        // One marker per project: for example, ProjectId "abc" gives "abc.busy" inside
        // DriveStatePath.
        _uploadInterruptedMarkerPath = Path.Join(appConfig.DriveStatePath, driveConfig.ProjectId + ".busy");

        // Defaults to polling every 100 ms when no interval is passed in.
        TimeSpan interval = uploadStatusCheckInterval ?? TimeSpan.FromMilliseconds(100);
        UploadStatusCheckRunner = new BackgroundTaskRunner(
            async () =>
            {
                // Creates the file only when it is absent, so repeated ticks do not recreate it.
                // Disposing the returned stream right away releases the handle and leaves an empty
                // file. File.Delete does not throw when the file is already gone.
                bool pending = _fileNodeChangeQueueRepository.AnyIntentsQueued || _pendingOpRepository.HasManifestWritesEnqueued;
                if (pending && !File.Exists(_uploadInterruptedMarkerPath))
                    await File.Create(_uploadInterruptedMarkerPath).DisposeAsync();
                else if (!pending)
                    File.Delete(_uploadInterruptedMarkerPath);
            },
            interval,
            logger);
    }

    public async ValueTask DisposeAsync()
    {
        // Stops and waits for any running tick before disposing, so a tick does not run against a
        // disposed runner.
        await UploadStatusCheckRunner.TryStopAndWaitAsync();
        UploadStatusCheckRunner.Dispose();
    }

    // Status computation methods
    public FileSystemStatusInfo GetStatus() =>
        new()
        {
            UploadStatus                        = GetUploadStatus(),
            DataRemainingToUploadMegabytes      = _flushablePartRepository.TotalPendingBytes.ToMegaBytes(),
            ResumingMegabytes                   = _resumableUploadOrchestrator.ResumingBytes.ToMegaBytes(),
        };

    public enum UploadStatus { Busy, Idle }

    /// <summary>
    /// Busy if any of four sources reports work. For example, zero writable parts but two pending
    /// operations still gives Busy.
    /// </summary>
    private UploadStatus GetUploadStatus() =>
        (_writablePartRepository.Count > 0 || _fileNodeChangeQueueRepository.AnyFileNodeHasActiveOrPersistingChanges
         || _pendingOperations.Count > 0 || _resumableUploadOrchestrator.IsResuming)
            ? UploadStatus.Busy
            : UploadStatus.Idle;

    /// <summary>
    /// Stricter than GetUploadStatus because it also checks queued intents and manifest writes, so
    /// the status can be Idle while IsSettled is still false.
    /// </summary>
    public bool IsSettled => !_fileNodeChangeQueueRepository.AnyIntentsQueued
                             && !_pendingOpRepository.HasManifestWritesEnqueued
                             && GetUploadStatus() == UploadStatus.Idle;

    // Errors related
    public IEnumerable<FileSystemError> GetErrors()
    {
        // Once errors are suppressed, the repository is not read and an empty sequence is
        // returned.
        if (!_suppressErrors.Value)
            return _errorsRepo.GetAll();
        return [];
    }

    public void ClearErrors(long clearBeforeEpochTime) => _errorsRepo.Clear(clearBeforeEpochTime);

    // UploadStatusCheck Runner related
    public void StartUploadStatusCheck() => UploadStatusCheckRunner.TryStart();

    /// <summary>
    /// Deletes the same marker the runner manages. If work is still queued, the next tick creates
    /// it again.
    /// </summary>
    public void DeletePendingOpsStateFile() => File.Delete(_uploadInterruptedMarkerPath);

    public record FileSystemStatusInfo
    {
        public required UploadStatus UploadStatus                 { get; init; }
        /// <summary>
        /// Converted from the flushable repository's pending byte total with ToMegaBytes.
        /// </summary>
        public required double       DataRemainingToUploadMegabytes { get; init; }
        public required double       ResumingMegabytes            { get; init; }
    }

    public void SuppressErrors() => _suppressErrors.TrySet();

    /// <summary>
    /// Treats a marker surviving from the previous run as proof that queued work never finished.
    /// The marker does not record which file was affected, so the error uses a placeholder path.
    /// </summary>
    public void CheckForForcibleShutdown()
    {
        if (!File.Exists(_uploadInterruptedMarkerPath)) return;
        _logger.LogError("Pending-ops marker present at startup adding uploadInterrupted error");
        _errorsRepo.Add(new FileSystemError
        {
            Type = FileSystemErrorType.UploadInterrupted,
            Path = "Unknown Path",
            Date = _timeSource.UtcNow(),
        });
    }
}
