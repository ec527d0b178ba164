/*
 * Declares the gateway's top-level contracts. These include metadata lookup and changes on the
 * file tree; reading, writing and opening files; project-scoped calls to the remote asset API; and
 * timing, shutdown and performance logging hooks. They also include request monitoring and slot
 * regulation, status checks, mounting, volume information, asset listing, extended attributes, and
 * the status enums returned by readers, writers and metadata operations. Create methods report a
 * result code together with a nullable node and handle, so callers check the code before using
 * either.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Headers;
using FileSystemDataGateway.FileHandles;
using FileSystemDataGateway.Memory;
using FileSystemDataGateway.Metadata;
using FileSystemSupport;
using FrameApi;
using FrameApi.Client;

namespace FileSystemDataGateway;

public interface IFileMetadata
{
    IFileNodeIdentity GetRootFileNodeIdentity();
    Task<List<FileNode>> ListDirectoryChildrenAsync(
        IFileNodeIdentity parentFileNodeIdentity,
        CancellationToken token = default);
    Task<FileNode> TryGetFileNodeByIdentityAsync(IFileNodeIdentity fileNodeIdentity, CancellationToken token = default);

    Task<FileNode?> TryGetFileNodeForOpenHandleAsync(
        IHardFileHandle handle,
        CancellationToken token = default);

    Task<FileNode?> TryGetFileNodeByPathAsync(string path, CancellationToken token = default);
    /// <summary>
    /// Each create returns the status together with the node and the open handle, both nullable, so
    /// they are only usable once the status has been checked.
    /// </summary>
    Task<(MetadataOperationResult result, FileNode? fileNode, IHardFileHandle? fileHandle)> TryCreateFileAsync(string path);
    Task<(MetadataOperationResult result, FileNode? fileNode, IHardFileHandle? fileHandle)> TryCreateDirectoryAsync(string path);

    Task<MetadataOperationResult> TryCreateSymLinkAsync(SymlinkSource source, string pathToSymlink);
    /// <summary>
    /// Batch lookup: a set of identities goes in, and a dictionary keyed by identity comes out.
    /// </summary>
    Task<IDictionary<IFileNodeIdentity, FileNode>> TryGetFileNodesAsync(HashSet<IFileNodeIdentity> fileNodeIdentities);
    Task<FileNode?> FindInDirectoryAsync(IFileNodeIdentity parentFileNodeIdentity, string fileName, CancellationToken token = default);
    /// <summary>
    /// Returns the result code along with the updated node, which is nullable.
    /// </summary>
    Task<(MetadataOperationResult, FileNode?)> SetModifiedTimeAsync(IHardFileHandle fileHandle, DateTimeOffset modifiedTime);
    Task<MetadataOperationResult> TrySetSymLinkLastModifiedAsync(string destinationTargetPath, DateTimeOffset modifiedTime);
    Task<MetadataOperationResult> RenameAsync(string originalPath, string newPath);
    Task DeleteAsync(string filePath);
}
public interface IFileWriter
{
    /// <summary>
    /// Offsets are ulong at the file level and length is int, so a single write covers at most
    /// int.MaxValue bytes.
    /// </summary>
    Task<WriteResult> WriteAsync(
        IHardFileHandle fileHandle,
        FileNode fileNode,
        CancellablePointer cancellablePointer,
        ulong offset,
        int length);

    Task<WriteResult> TruncateAsync(IHardFileHandle fileHandle, FileNode fileNode, ulong size);
}

public interface IFileReader
{
    /// <summary>
    /// Unlike WriteAsync, both offset and length are ulong here.
    /// </summary>
    Task<ReadResult> ReadAsync(IHardFileHandle fileHandle, ulong offset, ulong length, CancellablePointer pointer);
}

public interface IFileOpener
{
    /// <summary>
    /// attribute is optional for both file and symlink handles, and symlinks are opened by raw path
    /// without a node identity.
    /// </summary>
    IHardFileHandle OpenFile(IFileNodeIdentity fileNodeIdentity, string path, FileHandleAttributeData? attribute = null);
    SymlinkFileHandle OpenSymlink(string rawPath, FileHandleAttributeData? attribute = null);
}

public interface IFrameProjectScopedApiClient
{
    Task<FrameAsset> GetAssetByIdAsync(string assetId);
    Task<CreateFileMultipartResponse> CreateFileMultipartAsync(
        string parentAssetId,
        string name,
        string? originalAssetId,
        bool originalAssetIdIsZeroBytes,
        OpaqueMetadataWrapper.Parsed opaqueMetadata);
    Task SetLastModifiedAtAsync(string assetId, DateTimeOffset lastModifiedAt);
    Task<CreateUrlBatchResponse> CreateBatchUrlsAsync(string assetId, CreateUrlBatchRequest requestData);
    /// <summary>
    /// Both part-content calls take a factory for the part and its URLs instead of a resolved
    /// value; IMultipartUploadUrlRepository.GetPartWithUrlsAsync returns the type these factories
    /// produce.
    /// </summary>
    Task<Stream> GetAssetPartContentsAsync(
        Func<Task<CreateUrlBatchResponse.PartWithUrls>> fetchPart,
        RangeHeaderValue range);
    Task PutAssetPartContentsAsync(
        Func<Task<CreateUrlBatchResponse.PartWithUrls>> fetchPart,
        string contentType,
        Stream contents,
        Func<Checksum> checksumFunc);
    Task<CopyUploadPartResponse> CopyUploadPartAsync(
        Func<Task<CreateUrlBatchResponse.Part>> fetchPart);
    Task CompleteBatchAsync(string assetId, CompleteBatchRequest requestData);
    Task<FrameAsset> CreateEncryptionMetadataForAssetAsync(string assetId, byte[] encryptionKey);
}

public interface IStopWatchFactory
{
    IStopWatch Create();
}

public interface IStopWatch
{
    long ElapsedMilliseconds { get; }
}

public interface IPerformanceLogger
{
    void StartLogging();
}

public interface IApplicationShutdownSignal
{
    bool IsShuttingDown { get; }
    void SignalShutdown();
}

public interface ITimedRequestMonitor
{
    /// <summary>
    /// scalingFactor defaults to 1; StartMonitorRequest returns an IDisposable instead of taking
    /// the request as a callback.
    /// </summary>
    Task MonitorRequestAsync(Func<Task> request, int scalingFactor = 1);
    IDisposable StartMonitorRequest();
}

public interface ITimedRequestRegulator : ITimedRequestMonitor
{
    int AvailableSlots { get; }
    int TargetTotalSlots { get; }
    int SlotsInUse { get; }

    /// <summary>
    /// AcquireSlotAsync waits and honours a cancellation token, while TryAcquireSlot returns a
    /// nullable IDisposable, so callers must check it for null.
    /// </summary>
    Task<IDisposable> AcquireSlotAsync(
        CancellationToken token = default);
    IDisposable? TryAcquireSlot();
}

public interface IFileSystemStatusCheck : IAsyncDisposable
{
    FileSystemStatusCheck.FileSystemStatusInfo GetStatus();
    IEnumerable<Errors.FileSystemError> GetErrors();
    /// <summary>
    /// Clears errors by a cutoff given as an epoch time.
    /// </summary>
    void ClearErrors(long clearBeforeEpochTime);
    void CheckForForcibleShutdown();
    bool IsUploadStatusCheckRunnerActive { get; }
    void StartUploadStatusCheck();
    void DeletePendingOpsStateFile();
    void SuppressErrors();
    bool IsSettled { get; }
}

public enum MountStatus
{
    Unmounted,
    Mounting,
    Mounted
}

public interface IVolume
{
    Task MountAsync(TimeSpan? timeout = null);
    Task UnmountAsync(TimeSpan? timeout = null);
    string MountPoint { get; }
    MountStatus Status { get; }
}

public interface IVolumeInfoSupport
{
    /// <summary>
    /// When this returns false, L1CacheUtilization falls back to its configured maximum without a
    /// free-space cap.
    /// </summary>
    bool TryGetFreeSpace(string location, [NotNullWhen(true)] out long? freeSpaceBytes);
    char[] GetDriveLettersInUseForCurrentUser();
}

public interface IAssetFetcher
{
    Task<IReadOnlyList<IReadOnlyList<FrameAsset>>> ListDirectoryChildrenAsync(string parentAssetId,
        CancellationToken token);

    Task<IReadOnlyList<FrameAsset>> TryGetAssetsByNameAsync(string parentAssetId, string filename,
        CancellationToken token);

    Task<VersionStackResult> TryGetVersionStackAsync(string assetId, CancellationToken token);
    FrameAsset GetRootAsset();
}

public interface IAssetIdMappingCleaner : IAsyncDisposable
{
    void Start();
}

public interface IExtendedAttributesRepository
{
    Task<IDictionary<string, byte[]>> GetEntriesByPathAsync(string path);

    /// <summary>
    /// Unlike the path-based members, lookup by identity also takes the parent identity and is
    /// synchronous.
    /// </summary>
    IDictionary<string, byte[]> GetEntriesByIdentity(IFileNodeIdentity identity,
        IFileNodeIdentity parentIdentity);
    /// <summary>
    /// TryGetXAttrAsync returns a nullable byte array, and reads, writes and truncation address the
    /// value by offset or size.
    /// </summary>
    Task<byte[]?> TryGetXAttrAsync(string path, string attributeName, int offset = 0);
    Task SetXAttrAsync(string path, string attributeName, byte[] value, int offset = 0);
    /// <summary>
    /// Returns a single byte array rather than a list.
    /// </summary>
    Task<byte[]> ListXAttrAsync(string path);
    Task RemoveXAttrAsync(string path, string attributeName);
    Task Clear();

    Task TruncateXAttrAsync(string path, string attributeName, int size);
}

public enum ReadStatus
{
    Success, // No errors
    NotSupported,
    NotFound, // Cannot locate/open file
    EndOfSource,
    AccessDenied // Inadequate permissions
}

public enum WriteStatus
{
    Success, // No errors
    NotSupported,
    FileHandleInFailedState,
    AccessDenied // Inadequate permissions
}

/// <summary>
/// Returned by the IFileMetadata create, symlink, rename and modified-time methods.
/// </summary>
public enum MetadataOperationResult
{
    Success,
    ParentDirectoryDoesNotExist,
    InvalidPath,
    Exception,
    FileAlreadyExists,
    AccessDenied
}
