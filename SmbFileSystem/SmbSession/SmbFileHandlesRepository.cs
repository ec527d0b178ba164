/*
 * Keeps open SMB file handles in a concurrent map keyed by an id built from a GUID. It wraps the
 * hard-file and symlink handles that the file opener produces. The Require methods turn a null,
 * unknown or wrongly typed id into an SmbException with STATUS_INVALID_HANDLE. Closing a handle
 * first closes the underlying handle, then notifies the registered observers, and only after that
 * removes the entry.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using Concurrency;
using FileSystemDataGateway;
using FileSystemDataGateway.FileHandles;
using FileSystemDataGateway.Metadata;
using FileSystemSupport;
using SmbFileSystem.SmbHeaderSupport;
using SmbFileSystem.SmbSupport;

namespace SmbFileSystem.SmbSession;

public class SmbFileHandlesRepository : ISmbFileHandlesRepository
{
    private IFileOpener _fileOpener;
    private readonly ConcurrentDictionary<SmbFileHandleId, SmbFileHandle> _handles;
    private readonly ConcurrentSet<ISmbClosedFileHandlesObserver> _closedFileHandlesObservers;

    public SmbFileHandlesRepository(IFileOpener fileOpener)
    {
        _fileOpener = fileOpener;
                  _handles = new ConcurrentDictionary<SmbFileHandleId, SmbFileHandle>();
        _closedFileHandlesObservers = new ConcurrentSet<ISmbClosedFileHandlesObserver>();
    }

    /// <summary>
    /// The path is normalized once, and that same form is both opened and stored in the attribute
    /// data. The attribute data exists only when an attribute name is given.
    /// </summary>
    public SmbFileHandle CreateForExistingFile
        (IFileNodeIdentity fileNodeIdentity, string filePath, string? attributeName = null)
    {
        string normalizedPath = PathHelper.NormalizedFilePath(filePath);
        IHardFileHandle underlyingHandle = _fileOpener.OpenFile(fileNodeIdentity, normalizedPath);
        return CreateFromUnderlying(underlyingHandle, AttributeData(attributeName, normalizedPath));
    }

    public SmbFileHandle CreateForExistingSymlink(string symlinkPath)
    {
        string normalizedPath = PathHelper.NormalizedFilePath(symlinkPath);
        SymlinkFileHandle underlyingHandle = _fileOpener.OpenSymlink(normalizedPath);
        return CreateFromUnderlying(underlyingHandle);
    }

    public void RegisterObserver(ISmbClosedFileHandlesObserver observer)
                  => _closedFileHandlesObservers.Add(observer);

    private static SmbFileHandleAttributeData? AttributeData(string? attributeName, string filePath)
    {
              if (attributeName == null)
                            return null;
              return new SmbFileHandleAttributeData { AttributeName = attributeName, FilePath = filePath };
    }

    public SmbFileHandle CreateFromHardFileHandle(IHardFileHandle underlyingHandle)
                  => CreateFromUnderlying(underlyingHandle);

    public SmbFileHandle CreateFromSymlinkFileHandle(SymlinkFileHandle symLinkHandle)
                  => CreateFromUnderlying(symLinkHandle);

    /// <summary>
    /// The id is the underlying handle's FileHandleId parsed as a Guid, so a non-GUID string makes
    /// Guid.Parse throw. An existing entry with the same id is overwritten.
    /// </summary>
    private SmbFileHandle CreateFromUnderlying
        (IFileHandle underlyingHandle, SmbFileHandleAttributeData? attribute = null)
    {
        var id = new SmbFileHandleId { Guid = Guid.Parse(underlyingHandle.FileHandleId) };
        var smbHandle = new SmbFileHandle { Id = id, UnderlyingHandle = underlyingHandle, Attribute = attribute };
        _handles[id] = smbHandle;
        return smbHandle;
    }

    public bool TryGetSmbHandle(SmbFileHandleId id, [NotNullWhen(true)] out SmbFileHandle? handle)
                  => _handles.TryGetValue(id, out handle);

    /// <summary>
    /// A missing id throws STATUS_INVALID_HANDLE from the add factory instead of inserting
    /// anything. The updater may run more than once if another thread changes the entry at the same
    /// time. The returned handle is read back from the map afterwards, so it is whatever the entry
    /// holds at that moment.
    /// </summary>
    public SmbFileHandle Update(SmbFileHandle fileHandle, Func<SmbFileHandle, SmbFileHandle> updater)
    {
        _handles.AddOrUpdate(
            fileHandle.Id,
            _ =>
            {
                throw new SmbException(SmbStatus.STATUS_INVALID_HANDLE);
            },
            (_, old) => updater(old));
        return RequireSmbFileHandle(fileHandle.Id);
    }

    /// <summary>
    /// The entry stays in the map while the handle closes and while the observers run one after
    /// another, so they can still look it up. If the close or any observer throws, TryRemove is not
    /// reached. An unknown id only attempts the removal.
    /// </summary>
    public async Task CloseAsync(SmbFileHandleId id)
    {
        if (TryGetSmbHandle(id, out SmbFileHandle? handle))
        {
            await handle.CloseAsync();
            foreach (ISmbClosedFileHandlesObserver observer in _closedFileHandlesObservers)
            {
                await observer.OnFileHandleClosedAsync(handle);
            }
        }
        _handles.TryRemove(id, out _);
    }

    private static SmbFileHandleId RequireFileHandleId(SmbFileHandleId? id)
                  => id ?? throw new SmbException(SmbStatus.STATUS_INVALID_HANDLE);

    public SmbFileHandle RequireSmbFileHandle(SmbFileHandleId? id)
    {
              if (!id.HasValue)
                            throw new SmbException(SmbStatus.STATUS_INVALID_HANDLE);
              if (!TryGetSmbHandle(id.Value, out SmbFileHandle? handle))
                            throw new SmbException(SmbStatus.STATUS_INVALID_HANDLE);
              return handle;
    }

    public IFileHandle RequireFileHandle(SmbFileHandleId? id)
                  => RequireSmbFileHandle(id).UnderlyingHandle;

    public IHardFileHandle RequireHardFileHandle(SmbFileHandleId? id)
    {
              SmbFileHandle handle = RequireSmbFileHandle(id);
              return RequireHardFileHandle(handle);
    }
    /// <summary>
    /// A symlink handle fails here, because only an IHardFileHandle passes the cast.
    /// </summary>
    public IHardFileHandle RequireHardFileHandle(SmbFileHandle handle)
                  => handle.UnderlyingHandle as IHardFileHandle
                           ?? throw new SmbException(SmbStatus.STATUS_INVALID_HANDLE);

    /// <summary>
    /// The reverse check: a hard file handle yields STATUS_INVALID_HANDLE.
    /// </summary>
    public SymlinkFileHandle RequireSymlinkFileHandle(SmbFileHandleId? id)
                  => RequireFileHandle(id) as SymlinkFileHandle
                           ?? throw new SmbException(SmbStatus.STATUS_INVALID_HANDLE);

    /// <summary>
    /// Drops every entry without closing the underlying handles or notifying observers.
    /// </summary>
    public void Clear() => _handles.Clear();
}
