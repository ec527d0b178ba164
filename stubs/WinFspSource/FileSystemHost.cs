// Stand-in for WinFsp's .NET FileSystemHost (WinFsp can't be had here): Mount/Unmount only run the file system's
// Init/Mounted/Unmounted callbacks and record the mount point; no driver serves the drive.
using System.Collections.Concurrent;
using WinFspFileSystem.WinFspSource.Interop;
using FileInfo = WinFspFileSystem.WinFspSource.Interop.FileInfo;

namespace WinFspFileSystem.WinFspSource;

public class FileSystemHost(FileSystemBase fileSystem) : IFileSystemHost
{
    private static readonly ConcurrentDictionary<string, FileSystemHost> MountedHosts = new(StringComparer.OrdinalIgnoreCase);
    private string? _mountPoint;
    private long _operationRequestHint;

    public uint SectorSize { get; set; }
    public ushort SectorsPerAllocationUnit { get; set; }
    public uint FileInfoTimeout { get; set; }
    public bool CaseSensitiveSearch { get; set; }
    public bool CasePreservedNames { get; set; }
    public bool UnicodeOnDisk { get; set; }
    public bool PostCleanupWhenModifiedOnly { get; set; }
    public bool FlushAndPurgeOnCleanup { get; set; }
    public bool PersistentAcls { get; set; }
    public bool ExtendedAttributes { get; set; }
    public bool NamedStreams { get; set; }
    public bool ReparsePoints { get; set; }
    public bool ReparsePointsAccessCheck { get; set; }
    public bool WslFeatures { get; set; }
    public ulong VolumeCreationTime { get; set; }
    public uint VolumeSerialNumber { get; set; }

    public int Mount(string mountPoint)
    {
        var status = fileSystem.Init(this);
        if (status != FileSystemBase.STATUS_SUCCESS) return status;
        if (!MountedHosts.TryAdd(mountPoint, this)) return FileSystemBase.STATUS_OBJECT_NAME_COLLISION;

        _mountPoint = mountPoint;
        status = fileSystem.Mounted(this);
        if (status != FileSystemBase.STATUS_SUCCESS) Unmount();
        return status;
    }

    public string? MountPoint() => _mountPoint;

    public void Unmount()
    {
        if (_mountPoint is null) return;
        fileSystem.Unmounted(this);
        MountedHosts.TryRemove(_mountPoint, out _);
        _mountPoint = null;
    }

    /// <summary>
    /// WinFsp returns the hint of the request the calling thread is serving; this stub instead
    /// hands out a new number from a counter on each call, starting at 1.
    /// </summary>
    public ulong GetOperationRequestHint() => (ulong)Interlocked.Increment(ref _operationRequestHint);

    // The driver would complete the pending request named by the hint; there is none here.
    public void SendReadResponse(ulong requestHint, int status, uint bytesTransferred) { }
    public void SendWriteResponse(ulong requestHint, int status, uint bytesTransferred, ref FileInfo fileInfo) { }
    public void SendReadDirectoryResponse(ulong requestHint, int status, uint bytesTransferred) { }

    public void Dispose() => Unmount();
}
