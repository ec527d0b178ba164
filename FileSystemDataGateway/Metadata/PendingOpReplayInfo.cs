using FileSystemDataGateway.Metadata.Operations;

namespace FileSystemDataGateway.Metadata;

/// <summary>
/// Association from <see cref="OpenNodeReference{TFileNode}.Id"/> to <see cref="CreateOperation.Timestamp"/>.
/// </summary>
public sealed record PendingOpReplayInfo
{
    public required string Id { get; init; }
    /// <summary>
    /// Both members are required, so neither can be left unset on construction.
    /// </summary>
    public required DateTimeOffset Timestamp { get; init; }
}
