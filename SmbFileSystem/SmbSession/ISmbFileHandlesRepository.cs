/*
 * Declares a store of SMB file handles keyed by SmbFileHandleId. Handles are created from a file
 * identity and path, a symlink path, or an existing hard handle. They can be looked up, replaced
 * through an updater function, closed asynchronously or cleared, and callers can register
 * ISmbClosedFileHandlesObserver instances.
 */
using System.Diagnostics.CodeAnalysis;
using FileSystemDataGateway;
using FileSystemDataGateway.FileHandles;
using FileSystemDataGateway.Metadata;

namespace SmbFileSystem.SmbSession;

public interface ISmbFileHandlesRepository
{
    public SmbFileHandle CreateForExistingFile(IFileNodeIdentity fileNodeIdentity, string filePath, string? attributeName = null);
    public SmbFileHandle CreateForExistingSymlink(string symlinkPath);
    public SmbFileHandle CreateFromHardFileHandle(IHardFileHandle underlyingHandle);
    public void RegisterObserver(ISmbClosedFileHandlesObserver observer);
    /// <summary>
    /// A true result comes with a non-null handle, which NotNullWhen lets the compiler assume
    /// afterwards.
    /// </summary>
    public bool TryGetSmbHandle(SmbFileHandleId id, [NotNullWhen(true)] out SmbFileHandle? handle);
    public SmbFileHandle Update(SmbFileHandle handle, Func<SmbFileHandle, SmbFileHandle> updater);
    public Task CloseAsync(SmbFileHandleId id);

    /// <summary>
    /// Unlike TryGetSmbHandle, the Require methods accept a nullable id and return the handle
    /// itself, typed as the kind requested.
    /// </summary>
    public SmbFileHandle RequireSmbFileHandle(SmbFileHandleId? id);
    public IFileHandle RequireFileHandle(SmbFileHandleId? id);
    public IHardFileHandle RequireHardFileHandle(SmbFileHandleId? id);
    public IHardFileHandle RequireHardFileHandle(SmbFileHandle handle);
    public SymlinkFileHandle RequireSymlinkFileHandle(SmbFileHandleId? id);
    public void Clear();
}
