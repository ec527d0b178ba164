/*
 * Maps an identity to the FileNode of its pending create. Track overwrites, Untrack of an absent
 * identity does nothing, and TryGet returns null when nothing is held.
 */
using System.Collections.Concurrent;

namespace FileSystemDataGateway.Metadata;

internal class PendingCreateTracker
{
    public void Track(IFileNodeIdentity identity, FileNode fileNode) => _creates[identity] = fileNode;
    public void Untrack(IFileNodeIdentity identity) => _creates.TryRemove(identity, out _);
    public FileNode? TryGet(IFileNodeIdentity identity) =>
        _creates.TryGetValue(identity, out var fileNode) ? fileNode : null;
    private readonly ConcurrentDictionary<IFileNodeIdentity, FileNode> _creates = new();
}
