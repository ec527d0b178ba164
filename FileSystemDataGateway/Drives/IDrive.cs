namespace FileSystemDataGateway.Drives;

/// <summary>
/// Owns per-drive services and is disposed asynchronously.
/// </summary>
public interface IDrive : IAsyncDisposable
{
    IVolume Volume { get; }

    IDriveVolumeOrchestrator DriveVolumeOrchestrator { get; }

    DriveConfig Config { get; }

    IFileSystemStatusCheck FileSystemStatusCheck { get; }
    
    ResumableUploads.IResumableUploadManifestRepository ResumableUploadManifestRepository { get; }

    ResumableUploads.IUploadIntentRepository UploadIntentRepository { get; }
    
    PreCache.IL1PreCacheWriter L1PreCacheWriter { get; }

    PreCache.IL1PreCacheChunkReservations L1PreCacheChunkReservations { get; }

    IFileMetadata FileMetadata { get; }

    Task InitializeAsync();

    /// <summary>
    ///     Starts a background task to resume uploads after mount.
    /// </summary>
    void StartUploadResume();
    
    /// <summary>
    /// Returns a task to await, unlike StartUploadResume, which only starts background work and
    /// returns nothing.
    /// </summary>
    Task CancelResumableUploadsAsync();

    /// <summary>
    ///     Called after the mount completes, by which point the streaming session's identity is
    ///     set. <paramref name="token" /> is canceled on drive deactivation so the sweep aborts
    ///     between assets.
    /// </summary>
    Task CleanUpStaleFrameAssetsAsync(CancellationToken token);
}
