/*
 * Orders metadata operations with lock-file operations first; all other pairs compare equal.
 */
using FileSystemDataGateway.Metadata.Operations;

namespace FileSystemDataGateway.Metadata;

internal static class OperationComparer
{
    internal static readonly IComparer<IMetadataOperation> PriorityComparer =
        Comparer<IMetadataOperation>.Create((a, b) =>
        {
            // Lock-file a versus ordinary b yields -1.
            return a.IsLockFileOperation != b.IsLockFileOperation ? a.IsLockFileOperation ? -1 : 1 : 0;
        });
}
