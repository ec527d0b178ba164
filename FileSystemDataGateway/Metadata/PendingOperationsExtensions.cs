using System.Collections.Immutable;
using FileSystemDataGateway.Metadata.Operations;

namespace FileSystemDataGateway.Metadata;

/// <summary>
/// Because the list is newest first, FirstOrDefault yields the most recent blocking operation. An
/// empty list, or only null identities, gives null.
/// </summary>
public static class PendingOperationsExtensions
{
    /// <summary>
    /// The newest pending operation (the list is newest first) that must complete before an operation on any of
    /// <paramref name="identities"/>; null entries are skipped.
    /// </summary>
    public static IMetadataOperation? FindAntecedent(ImmutableList<IMetadataOperation> operations, IFileNodeIdentity?[] identities) =>
        operations.FirstOrDefault(operation => identities.Any(identity => identity is not null && operation.IsAntecedentOf(identity)));
}
