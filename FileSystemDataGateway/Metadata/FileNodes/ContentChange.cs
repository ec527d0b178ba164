/*
 * Pairs asset content updates with create-resume info; both must be set at initialization.
 */
namespace FileSystemDataGateway.Metadata.FileNodes;

internal sealed record ContentChange
{
    public required AssetContentUpdates AssetContentUpdates { get; init; }
    public required ResumeCreateInfo ResumeCreateInfo { get; init; }
}
