using System.Collections.Concurrent;
using FileSystemDataGateway.Metadata.Operations;

namespace FileSystemDataGateway.Metadata;

/// <summary>
/// Tracks pending delete operations for edge cancellation.
/// </summary>
internal class PendingDeleteTracker
{
    public int Count => _byEdge.Count;

    /// <summary>
    /// A later delete with the same parent and name replaces the earlier entry.
    /// </summary>
    public void Track(DeleteOperation operation) =>
        _byEdge[(operation.ParentFileNodeIdentity, operation.FileName)] = operation;

    public void Untrack(DeleteOperation operation)
    {
        var element = KeyValuePair.Create((operation.ParentFileNodeIdentity, operation.FileName), operation);
        // Removes only while the key still maps to this operation, so a newer delete tracked for
        // the edge stays.
        _byEdge.TryRemove(element);
    }

    /// <summary>
    /// Checks whether a preceding <see cref="DeleteOperation"/> exists that deletes a file
    /// with the given parent and name. If so, returns the edge target identity that the
    /// delete operation associated with, or <c>null</c> if no cancellation is possible.
    /// </summary>
    public IFileNodeIdentity? CancelPrecedingDelete(IFileNodeIdentity parentIdentity, string name)
    {
        // Directory deletes are never cancelled here.
        if (_byEdge.TryGetValue((parentIdentity, name), out var deleteOp)
            && !deleteOp.IsDirectory
            && deleteOp.TryCancelIfAssociated(parentIdentity, name, out var existingEdgeTarget))
        {
            return existingEdgeTarget;
        }

        return null;
    }

    private readonly ConcurrentDictionary<(IFileNodeIdentity, string), DeleteOperation> _byEdge = [];
}
