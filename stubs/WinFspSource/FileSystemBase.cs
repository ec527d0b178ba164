// Stand-in for WinFsp's .NET FileSystemBase (WinFsp can't be had here): the status codes, the callbacks that
// WinFspFileSystem overrides and the reparse-point helpers it calls. No driver calls these callbacks.
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using WinFspFileSystem.WinFspSource.Interop;
using FileInfo = WinFspFileSystem.WinFspSource.Interop.FileInfo;

namespace WinFspFileSystem.WinFspSource;

public abstract class FileSystemBase
{
    public const int STATUS_SUCCESS = 0;
    public const int STATUS_PENDING = 0x103;
    public const int STATUS_REPARSE = 0x104;
    private const int STATUS_INVALID_DEVICE_REQUEST = unchecked((int)0xC0000010);
    public const int STATUS_NO_SUCH_FILE = unchecked((int)0xC000000F);
    public const int STATUS_END_OF_FILE = unchecked((int)0xC0000011);
    public const int STATUS_ACCESS_DENIED = unchecked((int)0xC0000022);
    public const int STATUS_OBJECT_NAME_NOT_FOUND = unchecked((int)0xC0000034);
    public const int STATUS_OBJECT_NAME_COLLISION = unchecked((int)0xC0000035);
    public const int STATUS_OBJECT_PATH_INVALID = unchecked((int)0xC0000039);
    public const int STATUS_FILE_INVALID = unchecked((int)0xC0000098);
    public const int STATUS_FILE_IS_A_DIRECTORY = unchecked((int)0xC00000BA);
    public const int STATUS_NOT_SUPPORTED = unchecked((int)0xC00000BB);
    public const int STATUS_UNEXPECTED_IO_ERROR = unchecked((int)0xC00000E9);
    public const int STATUS_DIRECTORY_NOT_EMPTY = unchecked((int)0xC0000101);
    public const int STATUS_UNHANDLED_EXCEPTION = unchecked((int)0xC0000144);
    public const int STATUS_NOT_FOUND = unchecked((int)0xC0000225);
    public const int STATUS_NOT_A_REPARSE_POINT = unchecked((int)0xC0000275);
    private const int STATUS_IO_REPARSE_TAG_MISMATCH = unchecked((int)0xC0000277);
    public const int FILE_OPEN_REMOTE_INSTANCE = 0x400;
    public const uint CleanupDelete = 0x01;

    /// <summary>
    /// When not overridden, this stub's Init and Mounted return STATUS_INVALID_DEVICE_REQUEST.
    /// WinFsp's defaults for both return STATUS_SUCCESS instead.
    /// </summary>
    public virtual int Init(object host) => STATUS_INVALID_DEVICE_REQUEST;
    public virtual int Mounted(object host) => STATUS_INVALID_DEVICE_REQUEST;
    public virtual void Unmounted(object host) { }

    public virtual int GetVolumeInfo(out VolumeInfo volumeInfo)
    {
        volumeInfo = default;
        return STATUS_INVALID_DEVICE_REQUEST;
    }

    public virtual int GetSecurityByName(string fileName, out uint fileAttributes, ref byte[]? securityDescriptor)
    {
        fileAttributes = 0;
        return STATUS_INVALID_DEVICE_REQUEST;
    }

    public virtual int GetSecurity(object fileNode, object fileDesc, ref byte[]? securityDescriptor) =>
        STATUS_INVALID_DEVICE_REQUEST;

    public virtual int SetSecurity(object fileNode, object fileDesc, AccessControlSections sections,
        byte[] securityDescriptor) => STATUS_INVALID_DEVICE_REQUEST;

    public virtual int Open(string fileName, uint createOptions, uint grantedAccess, out object fileNode,
        out object? fileDesc, out FileInfo fileInfo, out string? normalizedName)
    {
        fileNode = null!;
        fileDesc = null;
        fileInfo = default;
        normalizedName = null;
        return STATUS_INVALID_DEVICE_REQUEST;
    }

    public virtual int CreateEx(string fileName, uint createOptions, uint grantedAccess, uint fileAttributes,
        byte[] securityDescriptor, ulong allocationSize, IntPtr extraBuffer, uint extraLength,
        bool extraBufferIsReparsePoint, out object fileNode, out object? fileDesc, out FileInfo fileInfo,
        out string? normalizedName)
    {
        fileNode = null!;
        fileDesc = null;
        fileInfo = default;
        normalizedName = null;
        return STATUS_INVALID_DEVICE_REQUEST;
    }

    public virtual int Overwrite(object fileNode, object fileDesc, uint fileAttributes, bool replaceFileAttributes,
        ulong allocationSize, out FileInfo fileInfo)
    {
        fileInfo = default;
        return STATUS_INVALID_DEVICE_REQUEST;
    }

    public virtual void Cleanup(object fileNode, object fileDesc, string fileName, uint flags) { }
    public virtual void Close(object fileNode, object fileDesc) { }

    public virtual int Read(object fileNode, object fileDesc, IntPtr buffer, ulong offset, uint length,
        out uint bytesTransferred)
    {
        bytesTransferred = 0;
        return STATUS_INVALID_DEVICE_REQUEST;
    }

    public virtual int Write(object fileNode, object fileDesc, IntPtr buffer, ulong offset, uint length,
        bool writeToEndOfFile, bool constrainedIo, out uint bytesTransferred, out FileInfo fileInfo)
    {
        bytesTransferred = 0;
        fileInfo = default;
        return STATUS_INVALID_DEVICE_REQUEST;
    }

    public virtual int Flush(object fileNode, object fileDesc, out FileInfo fileInfo)
    {
        fileInfo = default;
        return STATUS_INVALID_DEVICE_REQUEST;
    }

    public virtual int GetFileInfo(object fileNode, object fileDesc, out FileInfo fileInfo)
    {
        fileInfo = default;
        return STATUS_INVALID_DEVICE_REQUEST;
    }

    public virtual int SetBasicInfo(object fileNode, object fileDesc, uint fileAttributes, ulong creationTime,
        ulong lastAccessTime, ulong lastWriteTime, ulong changeTime, out FileInfo fileInfo)
    {
        fileInfo = default;
        return STATUS_INVALID_DEVICE_REQUEST;
    }

    public virtual int SetFileSize(object fileNode, object fileDesc, ulong newSize, bool setAllocationSize,
        out FileInfo fileInfo)
    {
        fileInfo = default;
        return STATUS_INVALID_DEVICE_REQUEST;
    }

    public virtual int CanDelete(object fileNode, object fileDesc, string fileName) => STATUS_INVALID_DEVICE_REQUEST;

    public virtual int Rename(object fileNode, object fileDesc, string fileName, string newFileName,
        bool replaceIfExists) => STATUS_INVALID_DEVICE_REQUEST;

    public virtual int ReadDirectory(object fileNode, object fileDesc, string pattern, string marker, IntPtr buffer,
        uint length, out uint bytesTransferred)
    {
        bytesTransferred = 0;
        return STATUS_INVALID_DEVICE_REQUEST;
    }

    public virtual bool GetStreamEntry(object fileNode, object fileDesc, ref object? context, out string streamName,
        out ulong streamSize, out ulong streamAllocationSize)
    {
        streamName = null!;
        streamSize = streamAllocationSize = 0;
        return false;
    }

    public virtual int GetReparsePointByName(string fileName, bool isDirectory, ref byte[]? reparseData) =>
        STATUS_INVALID_DEVICE_REQUEST;

    public virtual int GetReparsePoint(object fileNode, object fileDesc, string fileName, ref byte[]? reparseData) =>
        STATUS_INVALID_DEVICE_REQUEST;

    public virtual int SetReparsePoint(object fileNode, object fileDesc, string fileName, byte[] reparseData) =>
        STATUS_INVALID_DEVICE_REQUEST;

    public virtual int DeleteReparsePoint(object fileNode, object fileDesc, string fileName, byte[] reparseData) =>
        STATUS_INVALID_DEVICE_REQUEST;

    // True when an ancestor of fileName (a "\a\b" path) is a reparse point; index = the length of that ancestor.
    public bool FindReparsePoint(string fileName, out uint reparsePointIndex)
    {
        for (var end = fileName.IndexOf('\\', 1); end > 0; end = fileName.IndexOf('\\', end + 1))
        {
            byte[]? data = null;
            if (GetReparsePointByName(fileName[..end], true, ref data) == STATUS_SUCCESS)
            {
                reparsePointIndex = (uint)end;
                return true;
            }
        }

        reparsePointIndex = 0;
        return false;
    }

    // Copies fileName's reparse data into buffer when it fits the size pSize points at (then set to the data's size).
    public int ResolveReparsePoints(string fileName, uint reparsePointIndex, bool resolveLastPathComponent,
        out IoStatusBlock ioStatus, IntPtr buffer, IntPtr pSize)
    {
        // This stub ignores reparsePointIndex and resolveLastPathComponent and asks for the
        // reparse data of the whole fileName only. It also leaves ioStatus at its default. WinFsp
        // instead passes the call to its native resolver, which follows reparse points component
        // by component from that index and fills ioStatus.
        ioStatus = default;
        byte[]? data = null;
        if (GetReparsePointByName(fileName, false, ref data) != STATUS_SUCCESS || data is null ||
            data.Length > (long)Marshal.ReadIntPtr(pSize))
        {
            return STATUS_OBJECT_NAME_NOT_FOUND;
        }

        Marshal.Copy(data, 0, buffer, data.Length);
        Marshal.WriteIntPtr(pSize, data.Length);
        return STATUS_REPARSE;
    }

    public static int CanReplaceReparsePoint(byte[] currentReparseData, byte[] replaceReparseData) =>
        BitConverter.ToUInt32(currentReparseData, 0) == BitConverter.ToUInt32(replaceReparseData, 0)
            ? STATUS_SUCCESS
            : STATUS_IO_REPARSE_TAG_MISMATCH;
}
