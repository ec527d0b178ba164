using System.Collections.Concurrent;
using FileSystemDataGateway;
using FileSystemDataGateway.Metadata;
using FileSystemSupport;
using SmbFileSystem.SmbSession;

namespace SmbFileSystem.FileSystemControlCodes;

public interface IFileIdsRepository
{
    FileId FromFileHandle(SmbFileHandle fileHandle);
    FileId FromFileNodeIdentity(IFileNodeIdentity fileNodeIdentity);
    FileId FromPath(string path);
    void Rename(string fromPath, string toPath);
    void ConvertToPath(IFileNodeIdentity fileNodeIdentity, string path);
}

/// <summary>
/// Hands out stable file ids for the life of the drive scope: one per file node (by FileNodeId), and one per path for
/// entries without a node of their own (symlinks). The root node always gets <see cref="FileId.ForRoot"/>.
/// </summary>
public class FileIdsRepository(IFileMetadata fileMetadata) : IFileIdsRepository
{
    private readonly ConcurrentDictionary<string, FileId> _byFileNodeId = new();
    private readonly ConcurrentDictionary<string, FileId> _byPath = new();
    /// <summary>
    /// Starts at the root's value, so the first NextId gives 3 and the root's 2 is never handed out
    /// again.
    /// </summary>
    private ulong _lastId = FileId.ForRoot.Value;

    public FileId FromFileHandle(SmbFileHandle fileHandle) =>
        fileHandle.FileNodeIdentity is { } identity ? FromFileNodeIdentity(identity) : FromPath(fileHandle.HandlePath);

    public FileId FromFileNodeIdentity(IFileNodeIdentity fileNodeIdentity)
    {
        if (fileNodeIdentity.FileNodeId == fileMetadata.GetRootFileNodeIdentity().FileNodeId)
        {
            return FileId.ForRoot;
        }

        // Under contention GetOrAdd may run the factory twice and drop one result. Ids stay unique
        // but can have gaps.
        return _byFileNodeId.GetOrAdd(fileNodeIdentity.FileNodeId, _ => NextId());
    }

    /// <summary>
    /// Keys go through PathHelper.NormalizedFilePath, so paths equal after that share one id.
    /// </summary>
    public FileId FromPath(string path) => _byPath.GetOrAdd(Key(path), _ => NextId());

    public void Rename(string fromPath, string toPath)
    {
        // Moves only path-keyed ids and does nothing when fromPath has none. An id already at
        // toPath is replaced.
        if (_byPath.TryRemove(Key(fromPath), out var fileId))
        {
            _byPath[Key(toPath)] = fileId;
        }
    }

    public void ConvertToPath(IFileNodeIdentity fileNodeIdentity, string path)
    {
        // The node's id moves to the path key so the client keeps the same id. A node that never
        // had one gets a fresh id.
        _byPath[Key(path)] = _byFileNodeId.TryRemove(fileNodeIdentity.FileNodeId, out var fileId) ? fileId : NextId();
    }

    private FileId NextId() => new(Interlocked.Increment(ref _lastId));

    private static string Key(string path) => PathHelper.NormalizedFilePath(path);
}
