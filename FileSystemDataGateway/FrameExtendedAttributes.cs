/*
 * Names of extended attributes that carry asset, parent and project ids, with all three collected
 * in ReadOnlyAttributeNames.
 */
namespace FileSystemDataGateway;

public static class FrameExtendedAttributes
{
    public const string AssetId   = "io.frame.assetId";
    public const string ParentId  = "io.frame.parentId";
    public const string ProjectId = "io.frame.projectId";

    public static readonly IReadOnlyList<string> ReadOnlyAttributeNames = [ AssetId, ParentId, ProjectId ];
}
