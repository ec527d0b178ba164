/*
 * Represents one mounted drive. It builds a child Autofac lifetime scope configured from the
 * drive's config and resolves the volume, metadata, cache and resumable-upload services from it.
 * InitializeAsync must run first: it restores pre-cache reservations, ensures the root encryption
 * key exists, and scans cached resumable-upload files once, feeding the result to the asset-id
 * migration and then to discovery. It then mounts and starts the background checks.
 * StartUploadResume runs the resume work separately on the thread pool. DisposeAsync unmounts,
 * stops the access check, cancels and awaits the resume task, and only then disposes the scope.
 */
using System.Diagnostics;
using System.Net;
using Autofac;
using Autofac.Core;
using Concurrency;
using FileSystemDataGateway.Chunks.DiskCache;
using FileSystemDataGateway.Metadata;
using FileSystemDataGateway.Metadata.FileNodes;
using FileSystemDataGateway.PreCache;
using FileSystemDataGateway.ResumableUploads;
using FrameApi;
using ConfigurationSupport;
using Microsoft.Extensions.Logging;

namespace FileSystemDataGateway.Drives;

/// <summary>
/// Drive represents the filesystem mounted at a point on the host computer
/// </summary>
public class Drive : IDrive, IAsyncDisposable
{
    /// <summary>
    /// Tag for each drive's child lifetime scope; the static value is the same for every Drive
    /// instance.
    /// </summary>
    private static readonly TypedService ScopeTag = new(typeof(Drive));
    public readonly BackgroundTaskRunner AccessCheckRunner;
    private readonly IResumableUploadOrchestrator _resumableUploadOrchestrator;
    private readonly IFileNodeChangeQueueRepository _fileNodeChangeQueueRepository;
    private readonly IUploadCancellationCleaner _uploadCancellationCleaner;
    private readonly IAssetIdMappingCleaner _assetIdMappingCleaner;
    /// <summary>
    /// One token shared by the initialization steps and the resume task, so cancelling it during
    /// disposal stops both.
    /// </summary>
    private readonly CancellationTokenSource _resumeCts = new();
    /// <summary>
    /// Stays null until StartUploadResume runs; DisposeAsync awaits it only when set.
    /// </summary>
    private Task? _resumeTask;
    private readonly ILogger<IDrive> _logger;
    private readonly IL1CacheUtilization _l1CacheUtilization;
    private readonly IPreCacheEntryRepository _preCacheEntryRepository;
    private readonly IPerformanceLogger _performanceLogger;
    private readonly IFrameApiClient _frameApiClient;
    private readonly AppConfig _appConfig;
    private readonly IRootEncryptionKeyProvider _rootEncryptionKeyProvider;
    private readonly IAssetIdMappingMigration _assetIdMappingMigration;
    private readonly ResumableUploadFileScanner _resumableUploadFileScanner;
    /// <summary>
    /// Lets only the first DisposeAsync call perform the teardown.
    /// </summary>
    private readonly ThreadSafeFlag _isDisposed = new();

    public DriveConfig Config { get; }
    public IFileSystemStatusCheck FileSystemStatusCheck { get; }
    public IL1PreCacheWriter L1PreCacheWriter { get; }
    public IL1PreCacheChunkReservations L1PreCacheChunkReservations { get; }
    public IFileMetadata FileMetadata { get; }
    public IResumableUploadManifestRepository ResumableUploadManifestRepository { get; }
    public IUploadIntentRepository UploadIntentRepository { get; }
    public IVolume Volume { get; }
    public IDriveVolumeOrchestrator DriveVolumeOrchestrator { get; }
    public ILifetimeScope VolumeLifetimeScope { get; }

    public Drive(DriveConfig driveConfig, ILifetimeScope parentScope, IDriveServiceConfiguration driveServiceConfiguration, ILogger<IDrive> logger,
        IPreCacheEntryRepository preCacheEntryRepository, IL1CacheUtilization l1CacheUtilization, IFrameApiClient frameApiClient,
        AppConfig appConfig)
    {
        _logger = logger;
        _l1CacheUtilization = l1CacheUtilization;
        _frameApiClient = frameApiClient;
        _appConfig = appConfig;
        // Created here but started only at the end of InitializeAsync; CheckAccess is called with
        // a one-minute interval.
        AccessCheckRunner = new BackgroundTaskRunner(CheckAccess, TimeSpan.FromMinutes(1), _logger);
        Config = driveConfig;
        _preCacheEntryRepository = preCacheEntryRepository;
        // The driveServiceConfiguration callback adds this drive's registrations. Every service
        // resolved below comes from this scope, so they are all torn down when it is disposed.
        VolumeLifetimeScope = parentScope.BeginLifetimeScope(ScopeTag,
            (builder) => { driveServiceConfiguration.Configure(driveConfig, builder); });
        Volume = VolumeLifetimeScope.Resolve<IVolume>();
        DriveVolumeOrchestrator = VolumeLifetimeScope.Resolve<IDriveVolumeOrchestrator>();
        FileSystemStatusCheck = VolumeLifetimeScope.Resolve<IFileSystemStatusCheck>();
        _assetIdMappingCleaner = VolumeLifetimeScope.Resolve<IAssetIdMappingCleaner>();
        L1PreCacheWriter = VolumeLifetimeScope.Resolve<IL1PreCacheWriter>();
        L1PreCacheChunkReservations = VolumeLifetimeScope.Resolve<IL1PreCacheChunkReservations>();
        FileMetadata = VolumeLifetimeScope.Resolve<IFileMetadata>();
        _performanceLogger = VolumeLifetimeScope.Resolve<IPerformanceLogger>();
        _resumableUploadOrchestrator = VolumeLifetimeScope.Resolve<IResumableUploadOrchestrator>();
        _fileNodeChangeQueueRepository = VolumeLifetimeScope.Resolve<IFileNodeChangeQueueRepository>();
        ResumableUploadManifestRepository = VolumeLifetimeScope.Resolve<IResumableUploadManifestRepository>();
        UploadIntentRepository = VolumeLifetimeScope.Resolve<IUploadIntentRepository>();
        _uploadCancellationCleaner = VolumeLifetimeScope.Resolve<IUploadCancellationCleaner>();
        _rootEncryptionKeyProvider = VolumeLifetimeScope.Resolve<IRootEncryptionKeyProvider>();
        _assetIdMappingMigration = VolumeLifetimeScope.Resolve<IAssetIdMappingMigration>();
        _resumableUploadFileScanner = VolumeLifetimeScope.Resolve<ResumableUploadFileScanner>();
        _logger.LogInformation("Constructed Drive for account {account}, project {project}", Config.AccountId, Config.ProjectId);
    }

    /// <summary>
    /// Reads the root asset. Only an HTTP 403 causes an unmount; any other exception propagates to
    /// the runner.
    /// </summary>
    private async Task CheckAccess()
    {
        try
        {
            await _frameApiClient.GetAssetByIdAsync(Config.AccountId, Config.ProjectId, Config.RootAssetId);
        }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.Forbidden)
        {
            await DriveVolumeOrchestrator.UnmountAsync();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // TrySet fails when the flag is already set, so repeated or concurrent calls return
        // without doing anything.
        if (!_isDisposed.TrySet())
        {
            return;
        }
        
        // Unmounts before anything is stopped. The runner is then stopped and awaited before
        // disposal, because its callback can also unmount.
        await DriveVolumeOrchestrator.UnmountAsync();
        await AccessCheckRunner.TryStopAndWaitAsync();
        AccessCheckRunner.Dispose();
        // Cancels the token before awaiting the task so ResumeAllAsync can finish. A fault is only
        // logged, so the scope below is still disposed.
        await _resumeCts.CancelAsync();
        var resumeTask = _resumeTask;
        if (resumeTask != null)
        {
            try { await resumeTask; }
            catch (Exception ex) { _logger.LogWarning(ex, "Background resume task threw during shutdown"); }
        }
        // Disposed only after the resume task ends, because that task uses the orchestrator
        // resolved from this scope.
        await VolumeLifetimeScope.DisposeAsync();
        _resumeCts.Dispose();
    }

    public async Task InitializeAsync()
    {
        // A null list ends initialization here, so the drive is not mounted and no background work
        // starts.
        List<string>? filePaths = await _preCacheEntryRepository.TryGetAllAsync();
        if (filePaths == null)
        {
            return;
        }

        // Removes duplicates so each path is reserved once; for example, ["a","b","a"] leads to
        // two TryAddPath calls.
        var noDupes = new HashSet<string>(filePaths);
        foreach (var path in noDupes)
        {
            L1PreCacheChunkReservations.TryAddPath(path);
        }
        // Observers are registered only after the stored reservations have been loaded.
        _l1CacheUtilization.RegisterReservationObservers(L1PreCacheChunkReservations);
        await _rootEncryptionKeyProvider.GetOrCreateAsync(_resumeCts.Token);

        // The scan runs once. The same result goes to the migration first and then to discovery.
        var resumableUploadFiles = ScanForResumableUploadFiles();
        await _assetIdMappingMigration.RunAsync(resumableUploadFiles, _resumeCts.Token);
        await _resumableUploadOrchestrator.DiscoverAsync(resumableUploadFiles, _resumeCts.Token);

        // Mounting happens after upload discovery. The access check starts only once the drive is
        // mounted, since its failure path unmounts.
        await DriveVolumeOrchestrator.MountAsync();
        AccessCheckRunner.TryStart();
        // Does nothing if the directory already exists.
        Directory.CreateDirectory(_appConfig.DriveStatePath);
        FileSystemStatusCheck.CheckForForcibleShutdown();
        FileSystemStatusCheck.StartUploadStatusCheck();
        _assetIdMappingCleaner.Start();
        _performanceLogger.StartLogging();
    }

    /// <summary>
    /// Times the scan and logs how many manifest and intent paths were found.
    /// </summary>
    private ResumableUploadFiles ScanForResumableUploadFiles()
    {
        var sw = Stopwatch.StartNew();
        var files = _resumableUploadFileScanner.Scan();
        _logger.LogInformation(
            @"Scanned cache for resumable files in {ElapsedMs}ms: {ManifestCount} manifests, {IntentCount} intents",
            sw.ElapsedMilliseconds, files.ManifestPaths.Count, files.IntentPaths.Count);
        return files;
    }

    public void StartUploadResume()
    {
        // Only the first call starts the task; later calls just log.
        if (_resumeTask != null)
        {
            _logger.LogInformation("Upload resume has already been started for this drive. Not starting again");
            return;
        }
        // Runs on the thread pool so callers do not wait. Cancellation is swallowed and other
        // exceptions are logged, so errors are not rethrown to whoever awaits the task.
        _resumeTask = Task.Run(async () =>
        {
            try
            {
                await _resumableUploadOrchestrator.ResumeAllAsync(_resumeCts.Token);
            }
            catch (OperationCanceledException)
            {
                // expected on shutdown
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Background upload resume failed");
            }
        });
    }
    
    public async Task CancelResumableUploadsAsync()
    {
        // Manifest writers are stopped before the orchestrator cancels the uploads and deletes
        // their manifests.
        await _fileNodeChangeQueueRepository.StopResumeManifestWritersAsync();
        await _resumableUploadOrchestrator.CancelAndDeleteManifestsAsync();
    }

    public async Task CleanUpStaleFrameAssetsAsync(CancellationToken token)
    {
        // Passes the caller's token straight through to the cleaner.
        await _uploadCancellationCleaner.CleanUpAsync(token);
    }
}
