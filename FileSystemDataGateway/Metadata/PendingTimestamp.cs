/*
 * Finds the timestamp of the first non-failed operation in list order that names the given parent
 * for timestamp updates.
 */
using System.Collections.Immutable;
using FileSystemDataGateway.Metadata.Operations;

namespace FileSystemDataGateway.Metadata;

internal static class PendingTimestamp
{
    public static DateTimeOffset? RecomputeParentTimestamps(
        ImmutableList<IMetadataOperation> operations, IFileNodeIdentity parentIdentity)
    {
        foreach (var op in operations)
        {
            if (op.IsFailed)
            {
                continue;
            }

            if (op.ParentIdentitiesForTimestampUpdates.Any(it => Equals(it, parentIdentity)))
            {
                return op.Timestamp;
            }
        }

        // Null when no operation matches, including an empty list.
        return null;
    }
}
