/*
 * Defines a file-system abstraction and a default implementation that forwards each call to
 * System.IO. Methods that return streams wrap the FileStream in an AppFileStream, and disposing
 * the wrapper disposes that stream. Virtual members and the protected Internal helpers let a
 * subclass change behaviour while still reusing the raw stream creation. The static Instance
 * serves callers that need no substitute.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace DiskSupport;

/// <summary>
/// Result of GetDriveFormat. Unknown means the drive query threw; it does not name some other
/// format.
/// </summary>
public enum DriveFormat
{
    Unknown,
    Exfat,
    NotExfat
}

public interface IAppFileStream : IDisposable, IAsyncDisposable
{
    FileStream Stream { get; }
}

public sealed class AppFileStream : IAppFileStream
{
    /// <summary>
    /// Being required, the stream must be set at construction. Both Dispose paths close it.
    /// </summary>
    public required FileStream Stream { get; init; }
    public void Dispose() => Stream.Dispose();
    public ValueTask DisposeAsync()
    {
        return Stream.DisposeAsync();
    }
}

public interface IDiskOperations
{
    IAppFileStream CreateFile(string path);

    void DeleteFile(string path);

    DirectoryInfo CreateDirectory(string path);

    string[] GetDirectories(string path);

    string[] GetFiles(string path);

    FileInfo BuildFileInfo(string fileName);

    IAppFileStream OpenRead(string path);

    string ReadAllText(string path);

    IAppFileStream Open(string path, FileMode fileMode, FileAccess fileAccess, FileShare fileShare);

    void WriteAllBytes(string path, byte[] data);

    void WriteAllText(string path, string text);

    void RenameAtomic(string source, string dest);

    DateTime GetFileLastWriteTime(string path);

    long GetDriveFreeSpace(string location);
    
    bool DirectoryExists(string dirName);

    void Copy(string sourcePath, string targetPath);
    
    DriveFormat GetDriveFormat(string location);
}

public class DiskOperations : IDiskOperations
{
    public static readonly DiskOperations Instance = new();
    
    public virtual IAppFileStream CreateFile(string path)
    {
        return new AppFileStream
        {
            Stream = CreateFileInternal(path)
        };
    }

    /// <summary>
    /// Uses a 4096-byte buffer. WriteThrough asks the OS to write through any intermediate cache to
    /// the device.
    /// </summary>
    protected static FileStream CreateFileInternal(string path) => File.Create(path, bufferSize: 4096, options: FileOptions.WriteThrough);

    public void DeleteFile(string path)
    {
        File.Delete(path);
    }

    public DirectoryInfo CreateDirectory(string path)
    {
        return Directory.CreateDirectory(path);
    }

    public string[] GetDirectories(string path)
    {
        return Directory.GetDirectories(path);
    }

    public string[] GetFiles(string path)
    {
        return Directory.GetFiles(path);
    }

    public FileInfo BuildFileInfo(string fileName)
    {
        return new(fileName);
    }
    
    public bool DirectoryExists(string dirName)
    {
        return Directory.Exists(dirName);
    }

    public void Copy(string sourcePath, string targetPath)
    {
        File.Copy(sourcePath, targetPath);
    }

    public virtual IAppFileStream OpenRead(string path)
    {
        return new AppFileStream
        {
            Stream = OpenReadInternal(path)
        };
    }
    
    public string ReadAllText(string path)
    {
        return File.ReadAllText(path);
    }
    
    protected FileStream OpenReadInternal(string path) => File.OpenRead(path);

    public virtual IAppFileStream Open(string path, FileMode fileMode, FileAccess fileAccess, FileShare fileShare)
    {
        return new AppFileStream
        {
            Stream = OpenInternal(path, fileMode, fileAccess, fileShare)
        };
    }
    
    protected FileStream OpenInternal(string path, FileMode fileMode, FileAccess fileAccess, FileShare fileShare) => File.Open(path, fileMode, fileAccess, fileShare);

    public virtual void WriteAllBytes(string path, byte[] data)
    {
        File.WriteAllBytes(path, data);
    }

    public virtual void WriteAllText(string path, string text)
    {
        File.WriteAllText(path, text);
    }

    public void RenameAtomic(string source, string dest)
    {
        // Move with overwrite replaces dest in one call. If it is denied on Windows while dest
        // exists, File.Replace is tried instead, with a null backup path so no backup copy is
        // kept.
        try
        {
            File.Move(source, dest, overwrite: true);
        }
        catch (UnauthorizedAccessException) when (OperatingSystem.IsWindows() && File.Exists(dest))
        {
            File.Replace(source, dest, null);
        }
    }
    
    public DateTime GetFileLastWriteTime(string path)
    {
        return File.GetLastWriteTime(path);
    }

    public virtual DriveFormat GetDriveFormat(string location)
    {
        try
        {
            // The comparison ignores case, so "exFAT" matches. Any exception, such as a drive that
            // is not ready, falls to Unknown.
            if (new DriveInfo(location).DriveFormat.Equals("exfat", StringComparison.OrdinalIgnoreCase))
                return DriveFormat.Exfat;

            return DriveFormat.NotExfat;
        }
        catch
        {
            return DriveFormat.Unknown;
        }
    }

    public virtual long GetDriveFreeSpace(string location)
    {
        // Unlike GetDriveFormat, exceptions from DriveInfo reach the caller here.
        var driveInfo = new DriveInfo(location);
        return driveInfo.AvailableFreeSpace;
    }
}
