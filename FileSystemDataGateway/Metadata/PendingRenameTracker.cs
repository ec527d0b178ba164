using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using FileSystemDataGateway.Metadata.Operations;

namespace FileSystemDataGateway.Metadata;

/// <summary>
/// Tracks the latest pending rename of each file node, so listings show it under its new parent and name.
/// </summary>
internal class PendingRenameTracker
{
    public int Count => _byIdentity.Count;

    /// <summary>
    /// A later rename of the same node overwrites the earlier entry, so only the newest target is
    /// kept.
    /// </summary>
    public void Track(IFileNodeIdentity identity, IFileNodeIdentity newParent, string newName, RenameOperation operation) =>
        _byIdentity[identity] = (newParent, newName, operation);

    public bool TryGetLatestEdge(
        IFileNodeIdentity identity,
        [NotNullWhen(true)] out IFileNodeIdentity? newParent,
        [NotNullWhen(true)] out string? newName)
    {
        if (_byIdentity.TryGetValue(identity, out var entry))
        {
            (newParent, newName, _) = entry;
            return true;
        }

        newParent = null;
        newName = null;
        return false;
    }

    /// <summary>Drops the entry only if <paramref name="operation"/> is still the latest rename of the node.</summary>
    public void UntrackIfCurrent(IFileNodeIdentity identity, RenameOperation operation)
    {
        // Comparing by reference stops an older rename that finishes after a newer one was tracked
        // from removing the newer entry.
        if (_byIdentity.TryGetValue(identity, out var entry) && ReferenceEquals(entry.Operation, operation))
        {
            // Removing by key and value is atomic. If Track replaced the entry after the lookup,
            // nothing is removed.
            _byIdentity.TryRemove(KeyValuePair.Create(identity, entry));
        }
    }

    private readonly ConcurrentDictionary<IFileNodeIdentity, (IFileNodeIdentity NewParent, string NewName, RenameOperation Operation)> _byIdentity = new();
}
