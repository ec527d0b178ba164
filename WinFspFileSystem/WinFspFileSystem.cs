/*
 * Serves a file tree held by the injected metadata services to Windows through WinFsp, by
 * overriding the FileSystemBase callbacks and mapping each service result back to an NTSTATUS
 * code. Open and CreateEx give the host a string file handle id; later callbacks cast it back and
 * fetch the handle from the handles repository, and Close drops that handle's cached directory
 * listing. A ':name' path suffix is split off and served from the extended-attributes repository
 * as a named stream. Symlink edges are converted to and from Windows symlink reparse data relative
 * to the read/write volume mount point. ReadDirectory, Read and Write answer STATUS_PENDING and
 * reply later through the host.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using FileSystemDataGateway;
using FileSystemDataGateway.FileHandles;
using FileSystemSupport;
using Microsoft.Extensions.Logging;
using Prelude;
using WinFspFileSystem.WinFspSource;
using WinFspFileSystem.WinFspSource.Interop;
using static System.String;
using static System.Math;
using static System.Runtime.InteropServices.Marshal;
using static System.StringComparison;
using static System.Text.Encoding;
using static FileSystemDataGateway.ReadStatus;
using static FileSystemDataGateway.WriteStatus;
using static FileSystemDataGateway.MetadataOperationResult;
using static FileSystemSupport.PathHelper;
using static Prelude.ByteSize;
using static System.IO.Path;
using static System.IO.FileAttributes;
using static System.Threading.Tasks.Task;
using FileInfo = WinFspFileSystem.WinFspSource.Interop.FileInfo;
using FileSystemBase = WinFspFileSystem.WinFspSource.FileSystemBase;
using static System.BitConverter;
using static System.Security.Cryptography.SHA256;
using static Concurrency.TaskExtensions;

namespace WinFspFileSystem;

/// <summary>
/// Most overrides wrap their work in try/catch, log the exception and answer
/// STATUS_UNHANDLED_EXCEPTION, while void callbacks only log. Synchronous callbacks block on the
/// async services with WaitForResult, so each one holds the calling host thread until the service
/// completes. The handle id object passed back by the host is always cast to string, matching the
/// FileHandleId values stored in Open and CreateEx.
/// </summary>
public class WinFspFileSystem(
    IFileMetadata fileMetadata,
    IFileOpener fileOpener,
    IFileReader fileReader,
    IFileWriter fileWriter,
    IFileHandlesRepository fileHandlesRepository,
    VolumeMountPointRepository volumeMountPointRepository,
    WinFspVolumeConfig config,
    ILogger<WinFspFileSystem> logger,
    IExtendedAttributesRepository extendedAttributesRepository)
    : FileSystemBase
{
    /// <summary>
    /// Name of a file's main data stream. BaseFilePath treats any stream suffix containing it,
    /// ignoring case, as the main stream rather than an attribute, and GetStreamEntry reports it as
    /// the first stream of every non-directory.
    /// </summary>
    private const string DataString = "$DATA";

    /// <summary>
    /// Used both as the volume label in GetVolumeInfo and as the input hashed into the volume
    /// serial number in Init, so two mounts with the same base name report the same serial.
    /// </summary>
    public string VolumeName { get; } = config.BaseVolumeName;

    /// <summary>
    /// Listing snapshot for one open directory handle, kept across the repeated ReadDirectory calls
    /// the host makes while paging, so every page is cut from the same list instead of a fresh
    /// query that could shift between calls.
    /// </summary>
    private class DirectoryEnumeration(bool isRoot)
    {
        /// <summary>
        /// Root listings carry no "." and ".." entries, so a marker with one of those names cannot
        /// be found in them and is ignored instead of skipping everything.
        /// </summary>
        private bool _isRoot = isRoot;
        private readonly Concurrency.ThreadSafeFlag _isSetup = new();
        public IReadOnlyList<FileNode>? Entries { get; set; }

        /// <summary>
        /// GetMemoizedDirectoryChildrenAsync fills Entries only when this returns true, so the flag
        /// decides which caller runs the setup for the handle.
        /// </summary>
        public bool ShouldSetup() => _isSetup.TrySet();

        /// <summary>
        /// Yields the entries that follow the marker, the name of the last entry the host already
        /// received. A null or blank marker starts from the beginning.
        /// </summary>
        public IEnumerable<FileNode> GetChildren(string? marker)
        {
            if (Entries is null)
            {
                // Entries is still null when setup has not finished or was never run, and the
                // result is then simply an empty sequence.
                yield break;
            }

            var entries = Entries.AsEnumerable();
            // Example: for a non-root directory with entries ".", "..", "a", "b" and marker "..",
            // the result is "a", "b". For the root with marker ".", the condition is false and the
            // whole list is returned.
            if (IsNullOrWhiteSpace(marker) == false && (!_isRoot || marker is not ("." or "..")))
            {
                // The comparison is ordinal and exact. If the marker names no entry, SkipWhile
                // consumes the whole list and nothing is returned, which ends the listing.
                entries = Entries.SkipWhile(edge => edge.FileName != marker).Skip(1);
            }

            foreach (var child in entries)
            {
                yield return child;
            }
        }
    }

    /// <summary>
    /// Keyed by file handle id. Entries are added on the first ReadDirectory of a handle, removed
    /// when setup fails so the next call retries, and removed in Close; a handle that is never
    /// closed keeps its snapshot.
    /// </summary>
    private readonly ConcurrentDictionary<string, DirectoryEnumeration> _directoryEnumeratorByFileHandleId = new();

    // Symlink responses return lacking these attributes making Windows silently treat the items as Files instead of
    // Directories
    const uint SYMLINK_FILE_ATTRIBUTES = (uint)FileSystemBase.FILE_OPEN_REMOTE_INSTANCE;

    /// <summary>
    /// Windows symlink reparse tag, written into FileInfo.ReparseTag by the symlink overload of
    /// BuildFileInfo.
    /// </summary>
    private const uint IO_REPARSE_TAG_SYMLINK = 0xA000000C;

    /// <summary>
    /// Binary security descriptor returned for every file by GetSecurityByName and GetSecurity;
    /// SetSecurity accepts changes but never alters it.
    /// </summary>
    private static readonly byte[] DefaultSecurity;
    /// <summary>
    /// Set in Init and null before it, which is why most uses go through ?. and fall back to zero
    /// or skip the reply.
    /// </summary>
    private IFileSystemHost? _host;

    static WinFspFileSystem()
    {
        // The SDDL text is parsed once in the static constructor and converted to its
        // self-relative binary form, so each security query can return the same array.
        const string sddlText =
            "O:BAG:BAD:P(A;;FA;;;SY)(A;;FA;;;BA)(A;;FA;;;WD)";
        var securityDescriptor = new RawSecurityDescriptor(sddlText);
        DefaultSecurity = new byte[securityDescriptor.BinaryLength];
        securityDescriptor.GetBinaryForm(DefaultSecurity, 0);
    }

    /// <summary>
    /// Called once by the host before mounting to set the volume parameters. Case-sensitive search
    /// with preserved names means two names differing only in case are distinct entries. Named
    /// streams and reparse points are switched on so that stream paths and symlinks reach the
    /// callbacks below, while persistent ACLs and extended attributes are reported as unsupported.
    /// </summary>
    public override int Init(object?
            host) // https://dokan-dev.github.io/dokany-doc/html/struct_d_o_k_a_n___o_p_t_i_o_n_s.html
    {
        logger.LogTrace("Init");
        _host = (IFileSystemHost)host!;
        _host.SectorSize = 4096;
        _host.SectorsPerAllocationUnit = 1;
        // File info returned by callbacks may be cached by WinFsp for this many milliseconds, so
        // changes made outside the host can take up to a second to show.
        _host.FileInfoTimeout = 1000;
        _host.CaseSensitiveSearch = true;
        _host.CasePreservedNames = true;
        _host.UnicodeOnDisk = true;
        _host.PostCleanupWhenModifiedOnly = true;
        _host.FlushAndPurgeOnCleanup = true;
        _host.PersistentAcls = false;
        _host.ExtendedAttributes = false;
        _host.NamedStreams = true;
        _host.ReparsePoints = true;
        _host.ReparsePointsAccessCheck = false;
        _host.WslFeatures = false;

        // Taken from the clock on each Init, so the volume creation time changes with every mount.
        _host.VolumeCreationTime = (ulong)DateTime.Now.ToFileTimeUtc();
        // The serial is the first four bytes of the SHA-256 hash of the UTF-8 volume name, read as
        // an unsigned integer in machine byte order; it is stable for a given name and changes
        // when the name changes.
        _host.VolumeSerialNumber = ToUInt32(HashData(UTF8.GetBytes(VolumeName)));
        return STATUS_SUCCESS;
    }

    public override int Mounted(object? host)
    {
        logger.LogDebug("Mounted");
        return STATUS_SUCCESS;
    }

    public override void Unmounted(object? host)
    {
        logger.LogDebug("Unmounted");
    }

    public override int GetVolumeInfo(out VolumeInfo
            volumeInfo)
    {
        logger.LogTrace("GetVolumeInfo");
        // Free and total space are fixed at one petabyte each rather than measured, so the volume
        // always looks empty.
        volumeInfo = new VolumeInfo
        {
            FreeSize = (ulong)OnePetaByte,
            TotalSize = (ulong)OnePetaByte
        };
        volumeInfo.SetVolumeLabel(VolumeName);
        return STATUS_SUCCESS;
    }

    // https://github.com/dokan-dev/dokany/wiki/FileSystem#file-information--attribute
    public override int GetSecurityByName(string filePathWithMaybeAttr, out uint fileAttributesOrReparsePointIndex,
        ref byte[]? securityDescriptor)
    {
        try
        {
            logger.LogTrace("GetSecurityByName \"{FileName}\"", filePathWithMaybeAttr);
            // The stream suffix is split off first so that the lookup is made on the file that
            // owns the stream, not on the full "path:stream" text.
            var (filePath, adsName) = SplitAdsFromFilePath(filePathWithMaybeAttr);

            var fileNode = fileMetadata.TryGetFileNodeByPathAsync(filePath).WaitForResult();

            if (fileNode?.EdgeDestination is HardEdgeDestination)
            {
                fileAttributesOrReparsePointIndex = BuildFileInfo(fileNode).FileAttributes;
                // A stream of a directory is itself a plain stream, so the Directory bit is
                // cleared. Example: "\docs:notes" on a directory reports the directory's
                // attributes without Directory.
                if (adsName is not null)
                {
                    fileAttributesOrReparsePointIndex &= ~(uint)System.IO.FileAttributes.Directory;
                }

                securityDescriptor = DefaultSecurity;
                return STATUS_SUCCESS;
            }

            if (fileNode?.EdgeDestination is SymLinkEdgeDestination symLinkEdgeDestination)
            {
                // A symlink is reported as a directory only when its final target resolves to a
                // directory node; a dangling or looping link is reported as a file. The security
                // descriptor is left as passed in.
                var resolvedSymlinkSource = TryResolveFinalSymlinkSourceAsync(filePath).WaitForResult();
                var sourceIsDirectory = resolvedSymlinkSource is not null && resolvedSymlinkSource.IsDirectory;
                var fileInfo = BuildFileInfo(symLinkEdgeDestination, sourceIsDirectory);
                fileAttributesOrReparsePointIndex = fileInfo.FileAttributes;
                return STATUS_SUCCESS;
            }

            // When no node exists at the path, the base class helper checks whether an earlier
            // component of the path is a reparse point. If one is, the out value carries its index
            // instead of attributes and STATUS_REPARSE lets the host resolve the rest of the path
            // through the symlink.
            if (FindReparsePoint(filePath, out fileAttributesOrReparsePointIndex))
            {
                return STATUS_REPARSE;
            }

            fileAttributesOrReparsePointIndex = 0;
            return STATUS_OBJECT_NAME_NOT_FOUND;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "GetSecurityByName operation failed for \"{FileName}\"", filePathWithMaybeAttr);
            fileAttributesOrReparsePointIndex = 0;
            return STATUS_UNHANDLED_EXCEPTION;
        }
    }

    public override int GetSecurity(object? fileHandleIdAsObject, object? fileDesc, ref byte[]? securityDescriptor)
    {
        securityDescriptor = DefaultSecurity;
        return STATUS_SUCCESS;
    }

    public override int SetSecurity(object? fileHandleIdAsObject, object? fileDesc,
        AccessControlSections sections, byte[] securityDescriptor)
    {
        return STATUS_SUCCESS;
    }

    public override int Open(string filePath, uint createOptions, uint grantedAccess,
        out object fileHandleIdAsObject, out object? fileDesc, out FileInfo fileInfo,
        out string? normalizedName)
    {
        fileDesc = null;
        normalizedName = null;

        try
        {
            // Open looks the name up by path, then branches on the edge type: a hard edge is
            // opened through the file opener, a symlink edge through OpenSymlink. Any other edge
            // type or a missing node returns an error with a null handle id and an empty FileInfo.
            var (baseFilePath, attributeData) = BaseFilePath(filePath);
            var fileNode = fileMetadata.TryGetFileNodeByPathAsync(baseFilePath).WaitForResult();

            if (fileNode is null)
            {
                logger.LogInformation("Open \"{filePath}\"; (no edge destination found)", filePath);
                fileHandleIdAsObject = null!;
                fileInfo = new FileInfo();
                return STATUS_OBJECT_NAME_NOT_FOUND;
            }

            if (fileNode.EdgeDestination is HardEdgeDestination hardEdgeDestination)
            {
                // The path lookup returns the edge; its node identity is loaded again so that
                // sizes and times come from the target node, and a dangling edge is treated as a
                // missing name.
                var hardFileNode = fileMetadata.TryGetFileNodeByIdentityAsync(hardEdgeDestination.FileNodeIdentity)
                    .WaitForResult();

                if (hardFileNode is null)
                {
                    logger.LogInformation("Open \"{FileName}\"; (no file node found)", filePath);
                    fileInfo = new FileInfo();
                    fileHandleIdAsObject = null!;
                    return STATUS_OBJECT_NAME_NOT_FOUND;
                }

                // The handle is opened with the identity of the node found by path and the
                // attribute data, if any, so later reads and writes through it go to that stream.
                var fileHandle = fileOpener.OpenFile(fileNode.FileNodeIdentity, baseFilePath, attributeData);
                fileHandleIdAsObject = fileHandle.FileHandleId;

                // For a stream open, sizes come from the stored attribute value and the attributes
                // are forced to Normal, so a stream of a directory opens as a file. A missing
                // value reports size zero rather than failing.
                if (attributeData is not null)
                {
                    fileInfo = BuildFileInfo(hardFileNode);
                    var attributeValue = extendedAttributesRepository.TryGetXAttrAsync(
                        attributeData.FilePath, attributeData.AttributeName).WaitForResult();
                    if (attributeValue != null)
                    {
                        fileInfo.FileSize = (ulong)attributeValue.Length;
                        fileInfo.AllocationSize = (ulong)attributeValue.Length;
                    }
                    else
                    {
                        fileInfo.FileSize = 0;
                        fileInfo.AllocationSize = 0;
                    }

                    fileInfo.FileAttributes = (uint)Normal;
                }
                else
                {
                    fileInfo = BuildFileInfo(hardFileNode);
                }

                logger.LogInformation(
                    "Open \"{FileName}\"; FileHandle: {FileHandleId}, FileNode: {FileNodeId}, AttributeData: {AttributeData}",
                    filePath,
                    fileHandle.FileHandleId, hardFileNode.FileNodeId, fileHandle.AttributeData);

                // The name handed back to the host is the base path without the stream suffix.
                normalizedName = baseFilePath;
                return STATUS_SUCCESS;
            }

            if (fileNode.EdgeDestination is SymLinkEdgeDestination symLinkEdgeDestination)
            {
                // The symlink handle records the path, and the directory bit is taken from the
                // resolved final target, matching GetSecurityByName so both callbacks agree on
                // whether the link is a directory.
                var fileHandle = fileOpener.OpenSymlink(baseFilePath, attributeData);

                logger.LogInformation("Open \"{FilePath}\"; FileHandle: {FileHandle}, SourcePath: {SourcePath}",
                    filePath, fileHandle.FileHandleId, symLinkEdgeDestination.SourcePath);

                var sourceFileNode = TryResolveFinalSymlinkSourceAsync(baseFilePath).WaitForResult();
                var sourceIsDirectory = sourceFileNode is not null && sourceFileNode.IsDirectory;
                fileHandleIdAsObject = fileHandle.FileHandleId;
                fileInfo = BuildFileInfo(symLinkEdgeDestination, sourceIsDirectory);
                normalizedName = baseFilePath;
                return STATUS_SUCCESS;
            }

            logger.LogError("Open \"{FilePath}\"; (unhandled EdgeDestination type)", filePath);
            fileInfo = new FileInfo();
            fileHandleIdAsObject = null!;
            return STATUS_UNHANDLED_EXCEPTION;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Open operation failed for \"{filePath}\"", filePath);
            fileInfo = new FileInfo();
            fileHandleIdAsObject = null!;
            return STATUS_UNHANDLED_EXCEPTION;
        }
    }

    /// <summary>
    /// Splits at the last colon. Example: "\docs\a.txt:notes" gives ("\docs\a.txt", "notes");
    /// "\docs\a.txt" gives the path unchanged and a null stream name.
    /// </summary>
    private static (string filePath, string? adsName) SplitAdsFromFilePath(string path)
    {
        var lastColonIndex = path.LastIndexOf(':');

        if (lastColonIndex < 0)
        {
            return (path, null);
        }

        // Trailing backslashes before the colon are trimmed, so "\docs\:notes" gives base "\docs".
        return (path[..lastColonIndex].TrimEnd('\\'), path[(lastColonIndex + 1)..]);
    }

    /// <summary>
    /// Follows a chain of symlinks to the node it ends at. Each step asks the host to resolve the
    /// reparse point at the current path; the result is null when a step has no reparse data or
    /// when the chain revisits a path.
    /// </summary>
    private Task<FileNode?> TryResolveFinalSymlinkSourceAsync(string symlinkPath)
    {
        // A path seen twice means the chain loops, and the while condition then ends the walk with
        // a null result instead of spinning forever.
        HashSet<string> visitedPaths = [];

        while (!visitedPaths.Contains(symlinkPath))
        {
            visitedPaths.Add(symlinkPath);

            var reparseData = ResolveReparsePoints(symlinkPath);
            if (reparseData is null)
            {
                return Task.FromResult<FileNode?>(null);
            }

            // The substitute name is in NT form. Only targets under "\??\" plus the read/write
            // mount point are followed further; anything else is looked up as-is in the metadata.
            var sourcePath = reparseData.SubstituteName;
            var ntPathPrefix = @"\??\";
            var rwMountPoint = GetReadWriteVolumeMountPoint();
            var rwMountPointPrefix = ntPathPrefix + rwMountPoint;

            // Example: with a mount point of "M:", "\??\M:\a\..\b" passes this check, becomes
            // "M:\a\..\b", is normalized to "M:\b" and is stripped to "\b" for the next round.
            if (!sourcePath.StartsWith(rwMountPointPrefix))
            {
                // This path is outside of the projected volume.
                // We could go explore the local filesystem but that is a bit dangerous.
                return fileMetadata.TryGetFileNodeByPathAsync(sourcePath);
            }

            // Source path is inside of the projected volume.
            // Strip the NT path prefix.
            sourcePath = sourcePath[ntPathPrefix.Length..];
            // Normalize the path.
            sourcePath = GetFullPath(sourcePath);
            // Strip the volume mount portion.
            sourcePath = sourcePath[rwMountPoint.Length..];
            // The volume-relative path becomes the next link to resolve, so a symlink that points
            // at another symlink is followed until a non-symlink or an unresolvable step is
            // reached.
            symlinkPath = sourcePath;
        }

        // The final file node is a symbolic link that creates a loop.
        // We can't resolve that.
        return Task.FromResult<FileNode?>(null);
    }

    /// <summary>
    /// Asks the base class to resolve the reparse point at the given path into an unmanaged buffer
    /// and parses the bytes that come back. The buffer is one kilobyte and is freed when the method
    /// returns, on every path.
    /// </summary>
    private unsafe ReparseData? ResolveReparsePoints(string rawSymlinkPath)
    {
        // The byte count is passed by pointer: on entry it holds the buffer capacity and on a
        // successful return the number of bytes written, which sizes the managed copy below.
        nint reparseDataByteCount = OneKiloByte;
        var reparseDataByteCountAsIntPtr = new IntPtr(&reparseDataByteCount);
        var reparseDataBufPtr = AllocHGlobal(reparseDataByteCount);
        using var freeBuffer = new DisposeNotifier(() => FreeHGlobal(reparseDataBufPtr));

        // Reparse index zero and true ask for the path, including its last component, to be
        // resolved. Only STATUS_REPARSE means the buffer holds reparse data; every other status
        // yields null.
        var result = ResolveReparsePoints(rawSymlinkPath, 0, true, out var _, reparseDataBufPtr,
            reparseDataByteCountAsIntPtr);
        if (result != STATUS_REPARSE)
        {
            return null;
        }

        // Only the bytes reported as written are copied out before the unmanaged buffer is
        // released.
        var count = (int)reparseDataByteCount;
        var reparseDataArray = new byte[count];

        Copy(reparseDataBufPtr, reparseDataArray, 0, count);

        return ReparseData.FromByteArray(reparseDataArray);
    }

    /// <summary>
    /// Drops the cached directory listing first, so a later handle that reuses the id starts a
    /// fresh enumeration, then closes the handle and waits for the close to finish. Failures are
    /// only logged, since the host expects no status here.
    /// </summary>
    public override void Close(object fileHandleIdAsObject, object fileDesc)
    {
        try
        {
            var fileHandleId = (string)fileHandleIdAsObject;

            _directoryEnumeratorByFileHandleId.TryRemove(fileHandleId, out var _);

            var fileHandle = fileHandlesRepository.Get(fileHandleId);

            fileHandle.CloseAsync().WaitForResult();

            logger.LogInformation("Close \"{FilePath}\"; FileHandle: {FileHandle}", fileHandle?.PathWhenOpened,
                fileHandle?.FileHandleId);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Close operation failed for FileHandle \"{FileHandleId}\"", fileHandleIdAsObject);
        }
    }

    /// <summary>
    /// Answers STATUS_PENDING at once and fills the host buffer on a background task. Only hard
    /// handles can be listed; a symlink handle gets STATUS_UNEXPECTED_IO_ERROR. The pattern
    /// argument is not used, so every child is returned.
    /// </summary>
    public override int ReadDirectory(object fileHandleIdAsObject, object? fileDesc,
        string? pattern, string? marker, IntPtr buffer, uint length, out uint bytesTransferred)
    {
        try
        {
            var fileHandleId = (string)fileHandleIdAsObject;
            var fileHandle = fileHandlesRepository.Get(fileHandleId);

            logger.LogInformation("ReadDirectory \"{FilePath}\"; FileHandle: {FileHandle}", fileHandle.PathWhenOpened,
                fileHandle.FileHandleId);

            if (fileHandle is not IHardFileHandle hardFileHandle)
            {
                bytesTransferred = 0;
                return STATUS_UNEXPECTED_IO_ERROR;
            }

            // The request hint is taken before leaving the host's thread, so the later reply can
            // be matched to this request.
            var operationRequestHint = (ulong)(_host?.GetOperationRequestHint() ?? 0);

            // The task is not awaited; it always replies through SendReadDirectoryResponse,
            // carrying the status and byte count from ReadDirectoryInternalAsync.
            Run(async () =>
            {
                var result = await ReadDirectoryInternalAsync(buffer, length, hardFileHandle, marker);
                _host?.SendReadDirectoryResponse(operationRequestHint, result.Status, result.BytesTransferred);
            });

            bytesTransferred = 0;
            return STATUS_PENDING;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "ReadDirectory operation failed for FileHandle \"{FileHandleId}\"",
                fileHandleIdAsObject);
            bytesTransferred = 0;
            return STATUS_UNHANDLED_EXCEPTION;
        }
    }


    /// <summary>
    /// Adds a DirInfo record per child until the host buffer fills. Children whose hard target is
    /// gone or whose symlink does not resolve are skipped, so a dangling symlink never appears in a
    /// listing.
    /// </summary>
    private async Task<ReadResult> ReadDirectoryInternalAsync(IntPtr buffer, uint length,
        IHardFileHandle fileHandle,
        string? marker)
    {
        uint bytesTransferred = 0;

        try
        {
            var children = await GetMemoizedDirectoryChildrenAsync(fileHandle, marker);

            foreach (var fileNode in children)
            {
                var dirInfo = new DirInfo();

                if (fileNode.EdgeDestination is HardEdgeDestination hardEdgeDestination)
                {
                    // The child edge only holds an identity, so the target node is loaded to get
                    // its size, times and directory flag.
                    if (await fileMetadata.TryGetFileNodeByIdentityAsync(hardEdgeDestination.FileNodeIdentity) is not
                        { } hardFileNode)
                    {
                        continue;
                    }

                    var fileInfo = BuildFileInfo(hardFileNode);
                    dirInfo.FileInfo = fileInfo;
                }
                else if (fileNode.EdgeDestination is SymLinkEdgeDestination edgeDestination)
                {
                    // The symlink's full path is built from the handle's open path and the child
                    // name, because resolution works on paths, not on identities.
                    var fullPath = Combine(fileHandle.PathWhenOpened, fileNode.FileName);
                    if (await TryResolveFinalSymlinkSourceAsync(fullPath) is not { } target)
                    {
                        continue;
                    }

                    var fileInfo = BuildFileInfo(edgeDestination, target.IsDirectory);
                    dirInfo.FileInfo = fileInfo;
                }
                else
                {
                    continue;
                }

                dirInfo.SetFileNameBuf(fileNode.FileName);

                // When a record does not fit, the method returns success without ending the
                // listing, so the host asks again with the last name it received as the marker and
                // the cached snapshot resumes after it.
                if (!Api.FspFileSystemAddDirInfo(ref dirInfo, buffer, length, ref bytesTransferred))
                {
                    return new ReadResult { Status = STATUS_SUCCESS, BytesTransferred = bytesTransferred };
                }
            }

            // Reached only when every child fit; the end marker tells the host the listing is
            // complete.
            Api.FspFileSystemEndDirInfo(buffer, length, ref bytesTransferred);
            return new ReadResult { Status = STATUS_SUCCESS, BytesTransferred = bytesTransferred };
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to read directory for FileNode {FileNode}",
                fileHandle.Destination.FileNodeIdentity);

            // The listing is ended even on failure, so the bytes already written are a well-formed
            // partial result.
            Api.FspFileSystemEndDirInfo(buffer, length, ref bytesTransferred);
            return new ReadResult { Status = STATUS_UNHANDLED_EXCEPTION, BytesTransferred = bytesTransferred };
        }
    }

    /// <summary>
    /// Returns the children after the marker from a per-handle snapshot. The snapshot is built on
    /// the first call for a handle and reused by every later page of the same listing.
    /// </summary>
    public async Task<IEnumerable<FileNode>> GetMemoizedDirectoryChildrenAsync(
        IHardFileHandle fileHandle,
        string? marker)
    {
        var readDirectoryEnumerator =
            _directoryEnumeratorByFileHandleId.GetOrAdd(
                fileHandle.FileHandleId,
                _ => new DirectoryEnumeration(fileHandle.Destination.FileNodeIdentity ==
                                              fileMetadata.GetRootFileNodeIdentity()));

        // If setup throws, the cache entry is removed before rethrowing, so the next ReadDirectory
        // for this handle builds the snapshot again instead of seeing a flag that is set over null
        // entries.
        if (readDirectoryEnumerator.ShouldSetup())
        {
            try
            {
                await SetupReadDirectoryEnumeratorAsync(fileHandle, readDirectoryEnumerator);
            }
            catch
            {
                _directoryEnumeratorByFileHandleId.TryRemove(fileHandle.FileHandleId, out _);
                throw;
            }
        }

        // GetChildren is lazy, so the marker filtering runs only as ReadDirectoryInternalAsync
        // enumerates it.
        return readDirectoryEnumerator.GetChildren(marker);
    }

    /// <summary>
    /// Stores the directory's children in the enumeration. Non-root directories get "." and ".."
    /// placed in front, and the root gets the children alone.
    /// </summary>
    private async Task SetupReadDirectoryEnumeratorAsync(
        IHardFileHandle fileHandle,
        DirectoryEnumeration readDirEnumerator)
    {
        // Get the children of the current directory
        var children = await fileMetadata.ListDirectoryChildrenAsync(fileHandle.Destination.FileNodeIdentity);

        // Root directories don't have `.` and `..` entries
        if (fileHandle.Destination.FileNodeIdentity == fileMetadata.GetRootFileNodeIdentity())
        {
            readDirEnumerator.Entries = children;
            return;
        }

        var edgeDestination = new HardEdgeDestination
        {
            FileNodeIdentity = fileHandle.Destination.FileNodeIdentity
        };

        var currentFileNode = await fileMetadata.TryGetFileNodeByIdentityAsync(edgeDestination.FileNodeIdentity);

        if (currentFileNode == null)
        {
            throw new DirectoryNotFoundException();
        }

        // Both dot entries are copies of the current directory's node with only the name changed,
        // so ".." reports this directory's own metadata rather than its parent's.
        var dotEntry = currentFileNode with { FileName = "." };
        var dotDotEntry = dotEntry with { FileName = ".." };

        var entries = new List<FileNode> { dotEntry, dotDotEntry };

        readDirEnumerator.Entries = entries.Concat(children).ToList();
    }

    /// <summary>
    /// Symlink handles are looked up again by their open path and reported with the target's
    /// directory bit; hard handles are looked up by identity. A stream handle gets the owning
    /// file's info with the stream's length as its sizes.
    /// </summary>
    public override int GetFileInfo(object fileHandleIdAsObject, object? fileDesc, out FileInfo fileInfo)
    {
        try
        {
            var fileHandleId = (string)fileHandleIdAsObject;
            var fileHandle = fileHandlesRepository.Get(fileHandleId);

            logger.LogInformation("GetFileInfo \"{FilePath}\"; FileHandle: {FileHandle}", fileHandle.PathWhenOpened,
                fileHandle.FileHandleId);

            // If the path no longer holds a symlink edge, for example after it was replaced,
            // STATUS_NO_SUCH_FILE is returned rather than stale info.
            if (fileHandle is SymlinkFileHandle)
            {
                if (fileMetadata.TryGetFileNodeByPathAsync(fileHandle.PathWhenOpened).WaitForResult()
                        is not { EdgeDestination: SymLinkEdgeDestination symLinkEdgeDestination })
                {
                    fileInfo = new FileInfo();
                    return STATUS_NO_SUCH_FILE;
                }

                var sourceFileNode = TryResolveFinalSymlinkSourceAsync(fileHandle.PathWhenOpened).WaitForResult();
                fileInfo = BuildFileInfo(symLinkEdgeDestination,
                    sourceFileNode is not null && sourceFileNode.IsDirectory);
                return STATUS_SUCCESS;
            }

            if (fileHandle is not IHardFileHandle hardFileHandle)
            {
                fileInfo = new FileInfo();
                return STATUS_UNEXPECTED_IO_ERROR;
            }

            var fileNode =
                fileMetadata.TryGetFileNodeByIdentityAsync(hardFileHandle.Destination.FileNodeIdentity)
                    .WaitForResult();

            if (fileNode is null)
            {
                fileInfo = new();
                return STATUS_NO_SUCH_FILE;
            }

            fileInfo = BuildFileInfo(fileNode);

            if (fileHandle.AttributeData is not null)
            {
                var attributeValue = extendedAttributesRepository.TryGetXAttrAsync(
                    fileHandle.AttributeData.FilePath,
                    fileHandle.AttributeData.AttributeName).WaitForResult();
                if (attributeValue != null)
                {
                    fileInfo.FileSize = (ulong)attributeValue.Length;
                    fileInfo.AllocationSize = (ulong)attributeValue.Length;
                }
                else
                {
                    fileInfo.FileSize = 0;
                    fileInfo.AllocationSize = 0;
                }
            }

            return STATUS_SUCCESS;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "GetFileInfo operation failed for FileHandle \"{FileHandleId}\"",
                fileHandleIdAsObject);
            fileInfo = new FileInfo();
            return STATUS_UNHANDLED_EXCEPTION;
        }
    }

    /// <summary>
    /// Called repeatedly with the same context until it returns false; the context is a boxed
    /// counter of entries already returned. This override has no try/catch, so a lookup failure is
    /// not turned into a status here.
    /// </summary>
    public override bool GetStreamEntry(
        object fileNode,
        object fileDesc,
        ref object? context,
        out string streamName,
        out ulong streamSize,
        out ulong streamAllocationSize)
    {
        var fileHandleId = (string)fileNode;
        var fileHandle = fileHandlesRepository.Get(fileHandleId);

        logger.LogTrace(
            "GetStreamEntry \"{FilePath}\"; FileHandle: {FileHandle}",
            fileHandle.PathWhenOpened,
            fileHandle.FileHandleId);

        // The counter starts at zero when the context is null and is advanced before any branch,
        // so each call moves to the next entry.
        var context2 = context as int? ?? 0;
        context = context2 + 1;
        if (fileHandle is SymlinkFileHandle)
        {
            return TryGetAdsEntry(fileHandle.PathWhenOpened, context2, out streamName, out streamSize,
                out streamAllocationSize);
        }

        if (fileHandle is not IHardFileHandle hardFileHandle)
        {
            streamName = null!;
            streamSize = 0;
            streamAllocationSize = 0;
            return false;
        }

        var currentFileNode =
            fileMetadata.TryGetFileNodeByIdentityAsync(hardFileHandle.Destination.FileNodeIdentity).WaitForResult();

        if (currentFileNode is null)
        {
            streamName = null!;
            streamSize = 0;
            streamAllocationSize = 0;
            return false;
        }

        // A file's first entry is its main data stream. Example for a file with two attribute
        // streams: counter 0 gives "$DATA", 1 and 2 give attributes 0 and 1, and 3 returns false.
        if (context2 == 0 && !currentFileNode.IsDirectory)
        {
            streamName = DataString;
            streamSize = currentFileNode.FileSize;
            streamAllocationSize = currentFileNode.FileSize + (currentFileNode.FileSize % _host!.SectorSize);
            return true;
        }

        // Directories have no main data stream, so their counter maps straight to the attribute
        // index, while files shift it down by one for the "$DATA" entry.
        var adsIndex = currentFileNode.IsDirectory ? context2 : context2 - 1;
        return TryGetAdsEntry(fileHandle.HandlePath, adsIndex, out streamName, out streamSize,
            out streamAllocationSize);
    }

    /// <summary>
    /// Fetches every attribute stream for the path on each call and returns the one at the given
    /// position, or false once the index passes the last one.
    /// </summary>
    private bool TryGetAdsEntry(string path, int adsIndex,
        out string streamName, out ulong streamSize, out ulong streamAllocationSize)
    {
        var adsList = extendedAttributesRepository.GetEntriesByPathAsync(path).WaitForResult();
        if (adsIndex >= adsList.Count)
        {
            streamName = null!;
            streamSize = 0;
            streamAllocationSize = 0;
            return false;
        }

        // Name and size are taken from the same position in the key and value collections so that
        // each stream name is paired with its own value length.
        streamName = adsList.Keys.ToArray()[adsIndex];
        streamSize = (ulong)adsList.Values.ToArray()[adsIndex].Length;
        // Allocation size is one sector whatever the stream length, and zero before Init.
        streamAllocationSize = _host is not null ? _host.SectorSize : 0;
        return true;
    }

    /// <summary>
    /// Stream handles are served synchronously from the attribute store. Other reads answer
    /// STATUS_PENDING and finish on a background task that maps the reader's status to an NTSTATUS
    /// code in SendReadResponse.
    /// </summary>
    public override int Read(object? fileHandleIdAsObject, object? fileDesc, IntPtr buffer, ulong offset,
        uint length, out uint bytesTransferred)
    {
        try
        {
            var fileHandleId = (string)fileHandleIdAsObject!;
            var fileHandle = fileHandlesRepository.Get(fileHandleId);

            logger.LogInformation(
                "Read \"{FilePath}\"; FileHandle: {FileHandle}, Offset: {Offset}, Length: {Length}, AttributeData: {}",
                fileHandle.PathWhenOpened, fileHandle.FileHandleId, offset, length,
                fileHandle.AttributeData);

            if (fileHandle.AttributeData is not null)
            {
                ReadFromAttribute(fileHandle.AttributeData, buffer, offset, length, out bytesTransferred);

                // Zero bytes read from a stream, whether from a missing value or an offset at or
                // past its end, is reported as end of file.
                return bytesTransferred == 0 ? STATUS_END_OF_FILE : STATUS_SUCCESS;
            }

            if (fileHandle is not IHardFileHandle hardFileHandle)
            {
                bytesTransferred = 0;
                return STATUS_UNEXPECTED_IO_ERROR;
            }

            // The node is checked before going async, so a deleted file fails at once with
            // STATUS_NO_SUCH_FILE instead of through a pending reply.
            if (fileMetadata.TryGetFileNodeForOpenHandleAsync(hardFileHandle).WaitForResult() is null)
            {
                bytesTransferred = 0;
                return STATUS_NO_SUCH_FILE;
            }

            var operationRequestHint = (ulong)(_host?.GetOperationRequestHint() ?? 0);

            Run(async () =>
            {
                try
                {
                    // The host buffer is wrapped for the length of the read and the wrapper is
                    // disposed when the reply has been sent.
                    using (var pointer = CancellablePointer.From(buffer))
                    {
                        var result = await fileReader.ReadAsync(hardFileHandle, offset, length, pointer);
                        switch (result.Status)
                        {
                            case ReadStatus.Success:
                                _host?.SendReadResponse(operationRequestHint, STATUS_SUCCESS,
                                    (uint)result.BytesTransferred);
                                break;
                            case ReadStatus.AccessDenied:
                                _host?.SendReadResponse(operationRequestHint, STATUS_ACCESS_DENIED, 0);
                                break;
                            case ReadStatus.NotSupported:
                                _host?.SendReadResponse(operationRequestHint, STATUS_NOT_SUPPORTED, 0);
                                break;
                            case ReadStatus.NotFound:
                                _host?.SendReadResponse(operationRequestHint, STATUS_NOT_FOUND, 0);
                                break;
                            case EndOfSource:
                                _host?.SendReadResponse(operationRequestHint, STATUS_END_OF_FILE, 0);
                                break;
                            default:
                                _host?.SendReadResponse(operationRequestHint, STATUS_UNHANDLED_EXCEPTION, 0);
                                break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Read operation failed for FileHandle \"{FileHandleId}\"", fileHandleIdAsObject);
                    _host?.SendReadResponse(operationRequestHint, STATUS_UNHANDLED_EXCEPTION, 0);
                }
            });

            bytesTransferred = 0;
            return STATUS_PENDING;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Read operation failed for FileHandle \"{FileHandleId}\"", fileHandleIdAsObject);
            bytesTransferred = 0;
            return STATUS_UNHANDLED_EXCEPTION;
        }
    }

    /// <summary>
    /// Copies the stored attribute bytes from the offset into the host buffer, never more than the
    /// value holds past the offset.
    /// </summary>
    private void ReadFromAttribute(FileHandleAttributeData attributeData, IntPtr buffer, ulong offset, uint length,
        out uint bytesTransferred)
    {
        var value = extendedAttributesRepository.TryGetXAttrAsync(attributeData.FilePath,
            attributeData.AttributeName).WaitForResult();

        if (value is null || offset >= (ulong)value.Length)
        {
            bytesTransferred = 0;
            return;
        }

        // Example: a 10-byte value read at offset 4 with length 100 copies min(10 - 4, 100) = 6
        // bytes; offset 10 or more copies none.
        var readableBytes = (int)Min(value.Length - (int)offset, length);

        try
        {
            Copy(value, (int)offset, buffer, readableBytes);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Marshal copy failed when copying attribute value");
            bytesTransferred = 0;
            return;
        }

        bytesTransferred = (uint)readableBytes;
    }

    /// <summary>
    /// Checks the handle and node synchronously, then answers STATUS_PENDING and runs the write on
    /// a background task. The returned FileInfo describes the node as it was before the write; the
    /// reply sent later carries the node returned by the writer.
    /// </summary>
    public override int Write(object fileHandleIdAsObject, object? fileDesc,
        IntPtr buffer,
        ulong offset, uint length, bool writeToEndOfFile, bool constrainedIo, out uint bytesTransferred,
        out FileInfo fileInfo)
    {
        try
        {
            var fileHandleId = (string)fileHandleIdAsObject;
            var fileHandle = fileHandlesRepository.Get(fileHandleId);

            logger.LogInformation(
                "Write \"{FilePath}\"; FileHandle: {FileHandle}, Offset: {Offset}, Length: {Length}, WriteToEndOfFile: {WriteToEndOfFile}, ConstrainedIo: {ConstrainedIo}",
                fileHandle.PathWhenOpened,
                fileHandle.FileHandleId, offset, length, writeToEndOfFile, constrainedIo);

            if (fileHandle.AttributeData is not null)
            {
                bytesTransferred = length;
                fileInfo = new FileInfo();
                return STATUS_SUCCESS;
            }

            if (fileHandle is not IHardFileHandle hardFileHandle)
            {
                bytesTransferred = 0;
                fileInfo = new FileInfo();
                return STATUS_UNEXPECTED_IO_ERROR;
            }

            var maybeFileNode = fileMetadata.TryGetFileNodeForOpenHandleAsync(hardFileHandle).WaitForResult();
            if (maybeFileNode is null)
            {
                bytesTransferred = 0;
                fileInfo = new FileInfo();
                return STATUS_NO_SUCH_FILE;
            }

            var operationRequestHint = (ulong)(_host?.GetOperationRequestHint() ?? 0);

            Run(async () =>
            {
                try
                {
                    // Append mode replaces the requested offset with the file size from the node
                    // loaded above.
                    if (writeToEndOfFile)
                    {
                        offset = maybeFileNode.FileSize;
                    }

                    // Constrained I/O may not grow the file. Example: size 100, offset 90, length
                    // 20 writes 10 bytes; offset 100 or more replies success with zero bytes and
                    // the current info.
                    if (constrainedIo)
                    {
                        if (offset >= maybeFileNode.FileSize)
                        {
                            var currentFileInfo = BuildFileInfo(maybeFileNode);
                            _host?.SendWriteResponse(operationRequestHint, STATUS_SUCCESS, 0, ref currentFileInfo);


                            return;
                        }

                        var remainingBytes = maybeFileNode.FileSize - offset;
                        if (length > remainingBytes)
                        {
                            length = (uint)remainingBytes;
                        }
                    }

                    // The writer takes an int length, so lengths above int.MaxValue are capped:
                    // 4294967295 becomes 2147483647.
                    var safeLength = (int)Min(int.MaxValue, length);
                    using var pointer = CancellablePointer.From(buffer);

                    var result = await fileWriter.WriteAsync(hardFileHandle, maybeFileNode, pointer, offset, safeLength);
                    var returnFileInfo = new FileInfo();
                    switch (result.Status)
                    {
                        case WriteStatus.Success:
                            returnFileInfo = BuildFileInfo(result.FileNode);
                            _host?.SendWriteResponse(operationRequestHint, STATUS_SUCCESS,
                                (uint)result.BytesTransferred,
                                ref returnFileInfo);
                            break;
                        case WriteStatus.AccessDenied:
                            _host?.SendWriteResponse(operationRequestHint, STATUS_ACCESS_DENIED, 0, ref returnFileInfo);
                            break;
                        case WriteStatus.NotSupported:
                            _host?.SendWriteResponse(operationRequestHint, STATUS_NOT_SUPPORTED, 0, ref returnFileInfo);
                            break;
                        case WriteStatus.FileHandleInFailedState:
                        default:
                            _host?.SendWriteResponse(operationRequestHint, STATUS_UNHANDLED_EXCEPTION, 0,
                                ref returnFileInfo);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Write operation failed for FileHandle \"{FileHandleId}\"", fileHandleIdAsObject);
                    var errorFileInfo = new FileInfo();
                    _host?.SendWriteResponse(operationRequestHint, STATUS_UNHANDLED_EXCEPTION, 0, ref errorFileInfo);
                }
            });

            fileInfo = BuildFileInfo(maybeFileNode);
            bytesTransferred = 0;
            return STATUS_PENDING;
        }
        catch (Exception ex)
        {
            logger.LogError(ex,
                "Write operation failed for FileHandle \"{FileHandleId}\" Offset: {Offset}, Length: {Length}, ",
                fileHandleIdAsObject, offset, length);
            fileInfo = new FileInfo();
            bytesTransferred = 0;
            return STATUS_UNHANDLED_EXCEPTION;
        }
    }

    /// <summary>
    /// Exact, case-sensitive comparison against the root recycle bin folder only; a nested or
    /// differently cased name does not match.
    /// </summary>
    public static bool PathIsRecycleBin(string path) => path == @"\$RECYCLE.BIN";

    /// <summary>
    /// Creates a file or directory, or opens an attribute stream on an existing file. The kind is
    /// chosen from the Directory bit of fileAttributes, not from createOptions. Reparse data passed
    /// at create time is refused, and the recycle bin folder cannot be created as a directory.
    /// </summary>
    public override int CreateEx(
        string filePath,
        uint createOptions,
        uint grantedAccess,
        uint fileAttributes,
        byte[] securityDescriptor,
        ulong allocationSize,
        IntPtr extraBuffer,
        uint extraLength,
        bool extraBufferIsReparsePoint,
        out object fileHandleId,
        out object? fileDesc,
        out FileInfo fileInfo,
        out string? normalizedName)
    {
        fileDesc = null;

        var (baseFilePath, attributeData) = BaseFilePath(filePath);
        var isDirectory = (fileAttributes & (uint)System.IO.FileAttributes.Directory) != 0;

        try
        {
            // Rejected before any lookup, so no node is created for a reparse-point create.
            if (extraBufferIsReparsePoint)
            {
                fileHandleId = null!;
                fileInfo = new();
                normalizedName = null;
                logger.LogInformation("CreateEx \"{baseFilePath}\"; creating reparse points is not supported",
                    baseFilePath);
                return STATUS_NOT_SUPPORTED;
            }

            if (PathIsRecycleBin(baseFilePath) && isDirectory)
            {
                logger.LogInformation("CreateEx \"{baseFilePath}\"; access denied, recycle bin disabled", baseFilePath);
                fileHandleId = null!;
                fileInfo = new();
                normalizedName = null;
                return STATUS_ACCESS_DENIED;
            }

            normalizedName = baseFilePath;
            fileHandleId = null!;
            fileInfo = new FileInfo();

            // A stream path never creates a node: the owning file must exist, and a handle to the
            // stream is opened on it with sizes taken from the stored value, or zero when no value
            // is stored yet.
            if (attributeData is not null)
            {
                var fileNode = fileMetadata.TryGetFileNodeByPathAsync(baseFilePath).WaitForResult();
                if (fileNode is null)
                {
                    logger.LogInformation(
                        "CreateEx \"{baseFilePath}\"; Attribute: \"{attributeData}\" can only create attributes on existing files",
                        baseFilePath, attributeData);
                    return STATUS_NO_SUCH_FILE;
                }

                var currentFileNode =
                    fileMetadata.TryGetFileNodeByIdentityAsync(fileNode.FileNodeIdentity).WaitForResult();
                if (currentFileNode is null)
                {
                    logger.LogInformation(
                        "CreateEx \"{baseFilePath}\"; Attribute: \"{attributeData}\" can only create attributes on existing files",
                        baseFilePath, attributeData);
                    return STATUS_NO_SUCH_FILE;
                }

                var fileHandle = fileOpener.OpenFile(fileNode.FileNodeIdentity, baseFilePath, attributeData);
                fileHandleId = fileHandle.FileHandleId;
                fileInfo = BuildFileInfo(currentFileNode);
                var attributeValue = extendedAttributesRepository.TryGetXAttrAsync(attributeData.FilePath,
                    attributeData.AttributeName).WaitForResult();
                if (attributeValue is null)
                {
                    logger.LogInformation("CreateEx unable to find value for attribute: {attributeData}",
                        attributeData);
                    fileInfo.FileSize = 0;
                    fileInfo.AllocationSize = 0;
                }
                else
                {
                    fileInfo.FileSize = (ulong)attributeValue.Length;
                    fileInfo.AllocationSize = (ulong)attributeValue.Length;
                }

                logger.LogInformation(
                    "CreateEx for attribute \"{FilePath}\"; FileHandle: {FileHandle}, FileNode: {FileNode}, AttributeData: {AttributeData}",
                    baseFilePath,
                    fileHandle.FileHandleId, fileHandle.Destination.FileNodeIdentity, fileHandle.AttributeData);

                return STATUS_SUCCESS;
            }

            // The create call returns the result code, the new handle and the new node together;
            // only on Success are the handle id and FileInfo filled, and other outcomes keep the
            // null id and empty info set above.
            var createResult = isDirectory
                ? fileMetadata.TryCreateDirectoryAsync(baseFilePath).WaitForResult()
                : fileMetadata.TryCreateFileAsync(baseFilePath).WaitForResult();

            switch (createResult.result)
            {
                case MetadataOperationResult.Success:
                    logger.LogInformation(
                        "CreateEx \"{FilePath}\"; FileHandle: {FileHandle}, FileNode: {FileNode}, AttributeData: {AttributeData}",
                        baseFilePath, createResult.fileHandle.FileHandleId,
                        createResult.fileHandle.Destination.FileNodeIdentity,
                        createResult.fileHandle.AttributeData);
                    fileHandleId = createResult.fileHandle.FileHandleId;
                    fileInfo = BuildFileInfo(createResult.fileNode);
                    return STATUS_SUCCESS;
                case ParentDirectoryDoesNotExist:
                    logger.LogInformation(
                        "CreateEx \"{baseFilePath}\"; parent directory does not exist", baseFilePath);
                    return STATUS_NO_SUCH_FILE;
                case InvalidPath:
                    logger.LogInformation("CreateEx \"{baseFilePath}\"; invalid path", baseFilePath);
                    return STATUS_OBJECT_PATH_INVALID;
                case FileAlreadyExists:
                    logger.LogInformation("CreateEx \"{baseFilePath}\"; file already exists",
                        baseFilePath);
                    return STATUS_OBJECT_NAME_COLLISION;
                default:
                    logger.LogInformation("CreateEx \"{baseFilePath}\"; unhandled exception",
                        baseFilePath);
                    return STATUS_UNHANDLED_EXCEPTION;
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "CreateEx operation failed for \"{baseFilePath}\"", baseFilePath);
            fileHandleId = null!;
            fileInfo = new();
            normalizedName = null;
            return STATUS_UNHANDLED_EXCEPTION;
        }
    }

    /// <summary>
    /// Splits off a stream name and turns it into attribute data, except for the main data stream.
    /// Example: "\a.txt:notes" gives ("\a.txt", attribute "notes"); "\a.txt:$DATA" gives ("\a.txt",
    /// null), so the main stream opens as the file itself.
    /// </summary>
    private static (string baseFilePath, FileHandleAttributeData? attributeData) BaseFilePath(string filePath)
    {
        var (baseFilePath, adsName) = SplitAdsFromFilePath(filePath);
        // The check is a case-insensitive substring match, so any stream name containing "$DATA"
        // is treated as the main stream.
        var attributeData = adsName is not null && !adsName.Contains(DataString, CurrentCultureIgnoreCase)
            ? new FileHandleAttributeData { AttributeName = adsName, FilePath = baseFilePath }
            : null;
        return (baseFilePath, attributeData);
    }

    /// <summary>
    /// Of the basic information, only the last write time is applied; attributes, creation, access
    /// and change times are not used.
    /// </summary>
    public override int SetBasicInfo(object fileHandleIdAsObject,
        object? fileDesc,
        uint fileAttributes,
        ulong creationTime,
        ulong lastAccessTime,
        ulong lastWriteTime,
        ulong changeTime,
        out FileInfo fileInfo)
    {
        try
        {
            var fileHandleId = (string)fileHandleIdAsObject;
            var fileHandle = fileHandlesRepository.Get(fileHandleId);
            logger.LogInformation("SetBasicInfo \"{FilePath}\"; FileHandle: {FileHandle}", fileHandle.PathWhenOpened,
                fileHandle.FileHandleId);

            if (fileHandle.AttributeData is not null)
            {
                fileInfo = new FileInfo();
                return STATUS_SUCCESS;
            }

            if (fileHandle is not IHardFileHandle hardFileHandle)
            {
                fileInfo = new FileInfo();
                return STATUS_UNEXPECTED_IO_ERROR;
            }

            var existingFileNode =
                fileMetadata.TryGetFileNodeByIdentityAsync(hardFileHandle.Destination.FileNodeIdentity).WaitForResult();
            if (existingFileNode is null)
            {
                fileInfo = new FileInfo();
                return STATUS_NO_SUCH_FILE;
            }

            // Zero means the caller leaves the time unchanged, and an equal time needs no metadata
            // write; both return the current info.
            if (lastWriteTime == 0 || existingFileNode.LastModifiedFileTime() == lastWriteTime)
            {
                fileInfo = BuildFileInfo(existingFileNode);
                return STATUS_SUCCESS;
            }

            // The value is in 100-nanosecond units since 1601-01-01 UTC, the same unit as
            // DateTimeOffset ticks. Example: 864000000000 ticks becomes 1601-01-02 00:00 UTC.
            var dateTimeOffset = new DateTimeOffset(1601, 1, 1, 0, 0, 0, TimeSpan.Zero);
            dateTimeOffset = (lastWriteTime > long.MaxValue) ? dateTimeOffset.AddTicks(long.MaxValue) : dateTimeOffset.AddTicks((long)lastWriteTime);
                
            var (result, fileNode) = fileMetadata.SetModifiedTimeAsync(hardFileHandle, dateTimeOffset).WaitForResult();

            switch (result)
            {
                case MetadataOperationResult.Success:
                    fileInfo = BuildFileInfo(fileNode);
                    return STATUS_SUCCESS;
                case InvalidPath:
                    fileInfo = new FileInfo();
                    return STATUS_OBJECT_PATH_INVALID;
                case MetadataOperationResult.AccessDenied:
                    fileInfo = new FileInfo();
                    return STATUS_ACCESS_DENIED;
                default:
                    fileInfo = new FileInfo();
                    return STATUS_UNHANDLED_EXCEPTION;
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "SetBasicInfo operation failed for FileHandle \"{FileHandleId}\"",
                fileHandleIdAsObject);
            fileInfo = new FileInfo();
            return STATUS_UNHANDLED_EXCEPTION;
        }
    }

    /// <summary>
    /// Changes the end of file of a hard, non-directory handle through the writer; the FileInfo
    /// returned comes from the node the writer reports.
    /// </summary>
    public override int SetFileSize(object fileHandleIdAsObject, object? fileDesc,
        ulong newSize,
        bool setAllocationSize, out FileInfo fileInfo)
    {
        try
        {
            var fileHandleId = (string)fileHandleIdAsObject;
            var fileHandle = fileHandlesRepository.Get(fileHandleId);
            logger.LogInformation(
                "SetFileSize \"{FilePath}\"; FileHandle: {FileHandle}, newSize: {NewSize}, setAllocationSize: {SetAllocationSize}",
                fileHandle.PathWhenOpened,
                fileHandle.FileHandleId, newSize, setAllocationSize);

            if (fileHandle.AttributeData is not null)
            {
                fileInfo = new FileInfo();
                return STATUS_SUCCESS;
            }

            if (fileHandle is not IHardFileHandle hardFileHandle)
            {
                logger.LogInformation("SetFileSize failed since \"{FilePath}\" is not a hard edge.",
                    fileHandle.PathWhenOpened);
                fileInfo = new FileInfo();
                return STATUS_FILE_INVALID;
            }

            var fileNode = fileMetadata.TryGetFileNodeByIdentityAsync(hardFileHandle.Destination.FileNodeIdentity)
                .WaitForResult();

            if (fileNode is null)
            {
                fileInfo = new FileInfo();
                return STATUS_NO_SUCH_FILE;
            }

            if (fileNode.IsDirectory)
            {
                fileInfo = new();
                return STATUS_FILE_IS_A_DIRECTORY;
            }

            // An allocation-size request at or above the current size changes nothing, since
            // allocation always equals file size here; a smaller allocation size cuts the file to
            // it.
            if (setAllocationSize && newSize >= fileNode.FileSize)
            {
                fileInfo = BuildFileInfo(fileNode);
                return STATUS_SUCCESS;
            }

            // Every other case, including growing the end of file, goes through TruncateAsync with
            // the requested size.
            var truncateResult = fileWriter.TruncateAsync(hardFileHandle, fileNode, newSize).WaitForResult();

            fileInfo = BuildFileInfo(truncateResult.FileNode);

            return truncateResult.Status switch
            {
                WriteStatus.Success => STATUS_SUCCESS,
                WriteStatus.AccessDenied => STATUS_ACCESS_DENIED,
                _ => STATUS_UNHANDLED_EXCEPTION
            };
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "SetFileSize operation failed for FileHandle \"{FileHandleId}\"",
                fileHandleIdAsObject);
            fileInfo = new FileInfo();
            return STATUS_UNHANDLED_EXCEPTION;
        }
    }

    /// <summary>
    /// Empties a file by truncating it to zero. The fileAttributes, replaceFileAttributes and
    /// allocationSize arguments are not used.
    /// </summary>
    public override int Overwrite(object fileHandleIdAsObject, object fileDesc, uint fileAttributes,
        bool replaceFileAttributes, ulong allocationSize, out FileInfo fileInfo)
    {
        try
        {
            var fileHandleId = (string)fileHandleIdAsObject;
            var fileHandle = fileHandlesRepository.Get(fileHandleId);

            logger.LogInformation("Overwrite \"{FilePath}\"; FileHandle: {FileHandle}", fileHandle.PathWhenOpened,
                fileHandle.FileHandleId);

            if (fileHandle.AttributeData is not null)
            {
                fileInfo = new FileInfo();
                return STATUS_SUCCESS;
            }

            if (fileHandle is not IHardFileHandle hardFileHandle)
            {
                fileInfo = new FileInfo();
                return STATUS_FILE_INVALID;
            }

            var fileNode = fileMetadata.TryGetFileNodeByIdentityAsync(hardFileHandle.Destination.FileNodeIdentity)
                .WaitForResult();

            if (fileNode is null)
            {
                fileInfo = new();
                return STATUS_NO_SUCH_FILE;
            }

            // Overwriting a directory is a no-op that returns its current info.
            if (fileNode.IsDirectory)
            {
                fileInfo = BuildFileInfo(fileNode);
                return STATUS_SUCCESS;
            }

            var truncateResult = fileWriter.TruncateAsync(hardFileHandle, fileNode, 0).WaitForResult();
            fileInfo = BuildFileInfo(truncateResult.FileNode);
            
            return truncateResult.Status switch
            {
                WriteStatus.Success => STATUS_SUCCESS,
                WriteStatus.AccessDenied => STATUS_ACCESS_DENIED,
                WriteStatus.NotSupported => STATUS_NOT_SUPPORTED,
                _ => STATUS_UNHANDLED_EXCEPTION,
            };
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Overwrite operation failed for FileHandle \"{FileHandleId}\"",
                fileHandleIdAsObject);
            fileInfo = new FileInfo();
            return STATUS_UNHANDLED_EXCEPTION;
        }
    }

    /// <summary>
    /// Checks the destination, then the source, then asks the metadata service to move the entry.
    /// The handle id is used only for logging.
    /// </summary>
    public override int Rename(object fileHandleIdAsObject, object? fileDesc, string filePath, string newFilePath,
        bool replaceIfExists)
    {
        try
        {
            var fileHandleId = (string)fileHandleIdAsObject;

            logger.LogInformation(
                "Rename \"{FilePath}\" -> \"{NewFilePath}\"; FileHandle: {FileHandle}",
                filePath, newFilePath, fileHandleId);

            // Only a normalized new path that equals the old path exactly skips the rename; the
            // lookups and RenameAsync below use newFilePath as passed.
            var normalizedPath = NormalizedFilePath(newFilePath);
                
            if (filePath == normalizedPath)
            {
                // No rename needed.
                return STATUS_SUCCESS;
            }

            // An existing destination blocks the rename unless replacing is allowed, and even then
            // a directory destination is never replaced.
            var probablyOldFileNode = fileMetadata.TryGetFileNodeByPathAsync(newFilePath).WaitForResult();

            if (probablyOldFileNode is not null && !replaceIfExists)
            {
                return STATUS_OBJECT_NAME_COLLISION;
            }

            if (probablyOldFileNode?.IsDirectory == true && replaceIfExists)
            {
                return STATUS_ACCESS_DENIED;
            }

            if (fileMetadata.TryGetFileNodeByPathAsync(filePath).WaitForResult() is null)
            {
                return STATUS_NOT_FOUND;
            }

            switch (fileMetadata.RenameAsync(
                        filePath,
                        newFilePath).WaitForResult())
            {
                case MetadataOperationResult.Success:
                    return STATUS_SUCCESS;
                case ParentDirectoryDoesNotExist:
                    logger.LogInformation(
                        "Rename \"{FilePath}\" -> \"{NewFilePath}\"; parent directory does not exist",
                        filePath, newFilePath);
                    return STATUS_NO_SUCH_FILE;
                case InvalidPath:
                    logger.LogInformation("Rename \"{FilePath}\" -> \"{NewFilePath}\"; invalid path",
                        filePath, newFilePath);
                    return STATUS_OBJECT_PATH_INVALID;
                case MetadataOperationResult.AccessDenied:
                    logger.LogInformation("Rename \"{FilePath}\" -> \"{NewFilePath}\"; access denied",
                        filePath, newFilePath);
                    return STATUS_ACCESS_DENIED;
                default:
                    logger.LogInformation("Rename \"{FilePath}\" -> \"{NewFilePath}\"; unknown exception",
                        filePath, newFilePath);
                    return STATUS_UNHANDLED_EXCEPTION;
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Rename operation failed for FileHandle \"{FileHandleId}\"",
                fileHandleIdAsObject);
            return STATUS_UNHANDLED_EXCEPTION;
        }
    }

    /// <summary>
    /// Refuses deletion of a hard handle whose node lists any children, logging each child. Symlink
    /// handles and nodes without children may always be deleted.
    /// </summary>
    public override int CanDelete(object fileHandleIdAsObject, object? fileDesc, string fileName)
    {
        try
        {
            var fileHandleId = (string)fileHandleIdAsObject;
            var fileHandle = fileHandlesRepository.Get(fileHandleId);
            logger.LogInformation("CanDelete \"{FilePath}\"; FileHandle: {FileHandle}", fileHandle.PathWhenOpened,
                fileHandle.FileHandleId);

            if (fileHandle.Destination is HardFileHandleDestination hardFileHandleDestination)
            {
                var children = fileMetadata.ListDirectoryChildrenAsync(
                        hardFileHandleDestination.FileNodeIdentity)
                    .WaitForResult();

                if (children.Count > 0)
                {
                    foreach (var fileNode in children)
                    {
                        logger.LogError("CanDelete directory \"{FilePath}\" not empty, child: \"{ChildPath}\"",
                            fileHandle.PathWhenOpened,
                            fileNode.FileName);
                    }

                    return STATUS_DIRECTORY_NOT_EMPTY;
                }
            }

            return STATUS_SUCCESS;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "CanDelete operation failed for FileHandle \"{FileHandleId}\"",
                fileHandleIdAsObject);
            return STATUS_UNHANDLED_EXCEPTION;
        }
    }

    /// <summary>
    /// The node is removed only when the host sets the delete flag, which happens at cleanup after
    /// a delete was approved by CanDelete. The deletion uses the name passed by the host, not the
    /// handle's open path.
    /// </summary>
    public override void Cleanup(object fileHandleIdAsObject, object? fileDesc, string fileName, uint flags)
    {
        try
        {
            var fileHandleId = (string)fileHandleIdAsObject;
            var fileHandle = fileHandlesRepository.Get(fileHandleId);
            var shouldDeleteFile = (flags & CleanupDelete) != 0;
            logger.LogInformation(
                "Cleanup \"{FilePath}\"; FileHandle: {FileHandle}, shouldDelete: {shouldDeleteFile}",
                fileHandle.PathWhenOpened,
                fileHandle.FileHandleId, shouldDeleteFile);

            if (shouldDeleteFile)
                fileMetadata.DeleteAsync(fileName).WaitForResult();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Cleanup operation failed for FileHandle \"{FileHandleId}\"", fileHandleIdAsObject);
        }
    }

    /// <summary>
    /// No data is buffered here, so a flush only reports the node's current info. A null handle is
    /// a flush of the whole volume and succeeds at once.
    /// </summary>
    public override int Flush(object? fileHandleIdAsObject, object? fileDesc, out FileInfo fileInfo)
    {
        fileInfo = new FileInfo();
        try
        {
            if (fileHandleIdAsObject is null)
            {
                // Volume Flush request
                return STATUS_SUCCESS;
            }

            var fileHandleId = (string)fileHandleIdAsObject;
            var fileHandle = fileHandlesRepository.Get(fileHandleId);

            logger.LogInformation("Flush \"{FilePath}\"; FileHandle: {FileHandle}", fileHandle.PathWhenOpened,
                fileHandle.FileHandleId);

            if (fileHandle is not IHardFileHandle hardFileHandle)
            {
                return STATUS_SUCCESS;
            }

            if (fileMetadata.TryGetFileNodeByIdentityAsync(hardFileHandle.Destination.FileNodeIdentity)
                    .WaitForResult() is not { } fileNode)
            {
                return STATUS_NO_SUCH_FILE;
            }

            fileInfo = BuildFileInfo(fileNode);
            return STATUS_SUCCESS;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Flush operation failed for FileHandle \"{FileHandleId}\"",
                fileHandleIdAsObject);
            return STATUS_UNHANDLED_EXCEPTION;
        }
    }

    /// <summary>
    /// Looked up by path, used by the host while resolving paths that pass through symlinks. Only
    /// symlink edges have reparse data; hard edges answer STATUS_NOT_A_REPARSE_POINT.
    /// </summary>
    public override int GetReparsePointByName(string filePath, bool isDirectory, ref byte[]? reparseData)
    {
        try
        {
            logger.LogInformation("GetReparsePointByName \"{FilePath}\"", filePath);
            var fileNode = fileMetadata.TryGetFileNodeByPathAsync(filePath).WaitForResult();

            if (fileNode is null)
            {
                return STATUS_OBJECT_NAME_NOT_FOUND;
            }

            if (fileNode.EdgeDestination is not SymLinkEdgeDestination edgeDestination)
            {
                return STATUS_NOT_A_REPARSE_POINT;
            }

            // Such a path is still treated as rooted by BuildReparseData. Example: source "/x"
            // becomes "\x" and is joined to the mount point.
            if (edgeDestination.SourcePath.StartsWith("/") && !edgeDestination.IsRootedAtVolume)
            {
                logger.LogDebug(
                    "Found an absolute symlink \"{FilePath}\" that is not rooted at the Suite volume. Pointing it at the Suite volume anyways.",
                    filePath);
            }

            reparseData = BuildReparseData(edgeDestination);
            return STATUS_SUCCESS;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "GetReparsePointByName operation failed for file \"{FilePath}\"", filePath);
            return STATUS_UNHANDLED_EXCEPTION;
        }
    }


    /// <summary>
    /// Handle-based form: only symlink handles qualify, and the edge is looked up again by the
    /// handle's target path so the reparse data matches the current link.
    /// </summary>
    public override int GetReparsePoint(object? fileHandleIdAsObject, object? fileDesc, string filePath,
        ref byte[]? reparseData)
    {
        try
        {
            logger.LogInformation("GetReparsePoint \"{FilePath}\"", filePath);
            var fileHandleId = (string)fileHandleIdAsObject!;


            if (fileHandlesRepository.Get(fileHandleId) is not SymlinkFileHandle fileHandle)
            {
                return STATUS_NOT_A_REPARSE_POINT;
            }

            if (fileMetadata.TryGetFileNodeByPathAsync(fileHandle.Destination.TargetPath).WaitForResult()
                    is not { EdgeDestination: SymLinkEdgeDestination edgeDestination })
            {
                return STATUS_NOT_A_REPARSE_POINT;
            }

            reparseData = BuildReparseData(edgeDestination);

            return STATUS_SUCCESS;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "GetReparsePoint operation failed for file \"{FilePath}\"", filePath);
            return STATUS_UNHANDLED_EXCEPTION;
        }
    }

    // https://github.com/dokan-dev/dokany/wiki/FileSystem#setting-reparse-point-data
    public override int SetReparsePoint(object? fileNode, object? fileDesc, string filePath,
        byte[] reparseDataBytes)
    {
        try
        {
            // Turns a symlink set on an existing node into a symlink edge. Data that does not
            // parse as a symlink is only logged with its tag here and is refused further down with
            // STATUS_NOT_SUPPORTED.
            var reparseData = ReparseData.FromByteArray(reparseDataBytes);

            if (reparseData is not null)
            {
                logger.LogInformation(
                    "SetReparsePoint targetPath: \"{}\" -> sourcePath: \"{}\"", filePath, reparseData.PrintName);
            }
            else
            {
                // The tag is the first four bytes of the reparse buffer.
                var tag = ToUInt32(reparseDataBytes, 0);
                logger.LogInformation(
                    "SetReparsePoint targetPath: \"{}\" tag: ({tag:X})", filePath, tag);
            }

            var rwMountPoint = GetReadWriteVolumeMountPoint();

            // The path must already exist, as Windows creates the file or directory before setting
            // its reparse point.
            var parentFileNode = fileMetadata.TryGetFileNodeByPathAsync(filePath).WaitForResult();

            if (parentFileNode is null)
            {
                return STATUS_NO_SUCH_FILE;
            }

            if (parentFileNode.EdgeDestination is SymLinkEdgeDestination edgeDestination)
            {
                // Replacing an existing symlink goes through the base class check on the old and
                // new reparse data, whose failure status is returned unchanged.
                var canReplaceResult = CanReplaceReparsePoint(BuildReparseData(edgeDestination), reparseDataBytes);
                if (canReplaceResult != STATUS_SUCCESS)
                {
                    return canReplaceResult;
                }
            }

            // A directory with children cannot become a symlink, since its contents would be
            // hidden behind the link.
            if (parentFileNode.EdgeDestination is HardEdgeDestination hardEdgeDestination)
            {
                var children = fileMetadata.ListDirectoryChildrenAsync(hardEdgeDestination.FileNodeIdentity).WaitForResult();
                if (children.Count > 0)
                {
                    return STATUS_DIRECTORY_NOT_EMPTY;
                }
            }

            if (reparseData is null)
            {
                return STATUS_NOT_SUPPORTED;
            }

            var sourcePath = reparseData.PrintName;
            // Absolute targets are accepted only inside the read/write mount point; an absolute
            // target elsewhere gets STATUS_NOT_SUPPORTED.
            if (IsPathRooted(sourcePath) && !sourcePath.StartsWith(rwMountPoint))
            {
                return STATUS_NOT_SUPPORTED;
            }

            // Example with a mount point of "M:": "M:\dir\t.txt" is stored as "/dir/t.txt" with
            // IsRootedAtVolume true, and the relative "..\t.txt" as "../t.txt" with it false.
            var sourceIsRootedInSuiteVolume = sourcePath.StartsWith(rwMountPoint);
            // Make volume mount point paths relative so that the paths can work in the context of each application 
            var mountRelativeSourcePath =
                (sourceIsRootedInSuiteVolume ? sourcePath[rwMountPoint.Length..] : sourcePath).Replace(@"\", "/");

            var result = fileMetadata.TryCreateSymLinkAsync(new SymlinkSource
            {
                SourcePath = mountRelativeSourcePath,
                IsRootedAtVolume = sourceIsRootedInSuiteVolume
            }, filePath).WaitForResult();
            switch (result)
            {
                case MetadataOperationResult.Success:
                    return STATUS_SUCCESS;
                case ParentDirectoryDoesNotExist:
                    logger.LogInformation("SetReparsePoint targetPath: \"{}\" -> sourcePath: \"{}\"; failed ParentDirectoryDoesNotExist",
                        filePath, sourcePath);
                    return STATUS_NO_SUCH_FILE;
                default:
                    logger.LogInformation("SetReparsePoint targetPath: \"{}\" -> sourcePath: \"{}\"; failed result: {}",
                        filePath, sourcePath, result);
                    return STATUS_UNHANDLED_EXCEPTION;
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "SetReparsePoint operation failed for file \"{FilePath}\"", filePath);
            return STATUS_UNHANDLED_EXCEPTION;
        }
    }

    /// <summary>
    /// Only adds logging; the removal itself is left to the base class, and its status is returned
    /// as-is.
    /// </summary>
    public override int DeleteReparsePoint(object fileNode, object fileDesc, string filePath, byte[] reparseData)
    {
        try
        {
            logger.LogInformation(
                "DeleteReparsePoint targetPath: \"{}\" ", filePath);

            return base.DeleteReparsePoint(fileNode, fileDesc, filePath, reparseData);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "DeleteReparsePoint operation failed for file \"{FilePath}\"", filePath);
            return STATUS_UNHANDLED_EXCEPTION;
        }
    }

    /// <summary>
    /// Allocation size equals file size without rounding to sectors, and the access and change
    /// times both reuse the last modified time, since the node holds only creation and modification
    /// times.
    /// </summary>
    private static FileInfo BuildFileInfo(FileNode fileNode) =>
        new()
        {
            FileAttributes = (uint)(fileNode.IsDirectory ? System.IO.FileAttributes.Directory : Normal),
            FileSize = fileNode.FileSize,
            AllocationSize = fileNode.FileSize,
            CreationTime = fileNode.CreatedAtFileTime(),
            ChangeTime = fileNode.LastModifiedFileTime(),
            LastWriteTime = fileNode.LastModifiedFileTime(),
            LastAccessTime = fileNode.LastModifiedFileTime()
        };


    /// <summary>
    /// Symlink info has zero sizes and all four times taken from the edge. The Directory bit is
    /// added only when the caller resolved the target to a directory.
    /// </summary>
    private static FileInfo BuildFileInfo(SymLinkEdgeDestination symLinkEdgeDestination, bool sourceIsDirectory)
    {
        var result = new FileInfo();
        result.FileAttributes = SYMLINK_FILE_ATTRIBUTES;
        if (sourceIsDirectory)
        {
            result.FileAttributes |= (uint)System.IO.FileAttributes.Directory;
        }

        result.ReparseTag = IO_REPARSE_TAG_SYMLINK;

        result.CreationTime = result.LastAccessTime = result.LastWriteTime = result.ChangeTime =
            symLinkEdgeDestination.LastModifiedFileTime();
        return result;
    }

    /// <summary>
    /// Throws when no mount point is known; every caller runs inside a try/catch, so the request
    /// then ends with STATUS_UNHANDLED_EXCEPTION.
    /// </summary>
    private string GetReadWriteVolumeMountPoint() =>
        volumeMountPointRepository.GetMountPoint() ??
        throw new InvalidOperationException("Unable to get read/write volume mount point");

    /// <summary>
    /// Converts a stored forward-slash source path into Windows symlink reparse bytes. Example:
    /// "../a/b" is not rooted, so both names become "..\a\b" and the data is marked relative.
    /// </summary>
    private byte[] BuildReparseData(SymLinkEdgeDestination edgeDestination)
    {
        var sourcePath = edgeDestination.SourcePath;
        var isRootedInSuiteVolume = IsPathRooted(sourcePath);
        var windowsSourcePath = sourcePath.Replace(AltDirectorySeparatorChar, DirectorySeparatorChar);
        var targetPath = windowsSourcePath;
        var printName = windowsSourcePath;
        // With a mount point of "M:", "/a" becomes "\a", then "M:\a" as the target path and
        // "\??\M:\a" as the NT-form name. A rooted path without a leading separator keeps its own
        // root.
        if (isRootedInSuiteVolume)
        {
            if (windowsSourcePath.StartsWith(DirectorySeparatorChar))
            {
                targetPath = GetReadWriteVolumeMountPoint() + windowsSourcePath;
            }

            // Full path of volume mount point
            var fullVolumeMountPoint = GetFullPath(targetPath);

            printName = @"\??\" + fullVolumeMountPoint;
        }

        // The NT-form name goes first, the plain path second, and the flag is true only for
        // relative targets.
        return new ReparseData(printName, targetPath, !isRootedInSuiteVolume).ToByteArray();
    }
}
