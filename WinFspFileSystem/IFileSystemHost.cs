/*
 * Abstracts a WinFsp file system host: its properties carry the volume parameters, Mount and
 * Unmount control the drive, and each Send…Response call finishes a read, write or directory
 * listing that is answered later, matched to its request by the hint from GetOperationRequestHint.
 */
using FileInfo = WinFspFileSystem.WinFspSource.Interop.FileInfo;

namespace WinFspFileSystem
{
    // What WinFspVolume and WinFspFileSystem need of a WinFsp host; tests hand WinFspVolume a fake.
    public interface IFileSystemHost : IDisposable
    {
        uint SectorSize { get; set; }
        ushort SectorsPerAllocationUnit { get; set; }
        uint FileInfoTimeout { get; set; }
        bool CaseSensitiveSearch { get; set; }
        bool CasePreservedNames { get; set; }
        bool UnicodeOnDisk { get; set; }
        bool PostCleanupWhenModifiedOnly { get; set; }
        bool FlushAndPurgeOnCleanup { get; set; }
        bool PersistentAcls { get; set; }
        bool ExtendedAttributes { get; set; }
        bool NamedStreams { get; set; }
        bool ReparsePoints { get; set; }
        bool ReparsePointsAccessCheck { get; set; }
        bool WslFeatures { get; set; }
        ulong VolumeCreationTime { get; set; }
        uint VolumeSerialNumber { get; set; }

        int Mount(string mountPoint);
        string? MountPoint();
        void Unmount();
        ulong GetOperationRequestHint();
        void SendReadResponse(ulong requestHint, int status, uint bytesTransferred);
        /// <summary>
        /// The using alias above makes FileInfo here the WinFsp interop type, not
        /// System.IO.FileInfo; a write response hands back the file's updated info with it.
        /// </summary>
        void SendWriteResponse(ulong requestHint, int status, uint bytesTransferred, ref FileInfo fileInfo);
        void SendReadDirectoryResponse(ulong requestHint, int status, uint bytesTransferred);
    }
}
