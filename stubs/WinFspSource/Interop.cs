// Stand-in for WinFsp's .NET interop structs and directory-buffer helpers (WinFsp can't be had here): only the
// members WinFspFileSystem uses. The directory buffer layout is this stand-in's own.
using System.Runtime.InteropServices;

namespace WinFspFileSystem.WinFspSource.Interop;

public struct FileInfo
{
    public uint FileAttributes;
    public uint ReparseTag;
    public ulong AllocationSize;
    public ulong FileSize;
    public ulong CreationTime;
    public ulong LastAccessTime;
    public ulong LastWriteTime;
    public ulong ChangeTime;
}

public struct VolumeInfo
{
    public ulong TotalSize;
    public ulong FreeSize;
    public string VolumeLabel;

    public void SetVolumeLabel(string volumeLabel) => VolumeLabel = volumeLabel;
}

public struct DirInfo
{
    public FileInfo FileInfo;
    public string FileName;

    public void SetFileNameBuf(string fileName) => FileName = fileName;
}

public struct IoStatusBlock;

public static class Api
{
    // Entry: u16 size, the FileInfo struct, the UTF-16 name; a u16 0 ends the listing.
    public static unsafe bool FspFileSystemAddDirInfo(ref DirInfo dirInfo, IntPtr buffer, uint length,
        ref uint bytesTransferred)
    {
        var name = dirInfo.FileName ?? "";
        var size = sizeof(ushort) + sizeof(FileInfo) + name.Length * sizeof(char);
        if (bytesTransferred + size > length) return false;

        var entry = buffer + (int)bytesTransferred;
        Marshal.WriteInt16(entry, (short)size);
        Marshal.StructureToPtr(dirInfo.FileInfo, entry + sizeof(ushort), false);
        Marshal.Copy(name.ToCharArray(), 0, entry + sizeof(ushort) + sizeof(FileInfo), name.Length);
        bytesTransferred += (uint)size;
        return true;
    }

    public static void FspFileSystemEndDirInfo(IntPtr buffer, uint length, ref uint bytesTransferred)
    {
        if (bytesTransferred + sizeof(ushort) > length) return;
        Marshal.WriteInt16(buffer + (int)bytesTransferred, 0);
        bytesTransferred += sizeof(ushort);
    }
}
