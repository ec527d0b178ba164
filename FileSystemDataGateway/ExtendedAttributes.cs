namespace FileSystemDataGateway;


/// <summary>
/// Each pair gives an SMB stream name and an extended-attribute name under the same resource.
/// </summary>
public static class ExtendedAttributes
{
    public const string ResourceForkSmbStreamName = "AFP_Resource"; // Use colon to access
    public const string ResourceForkAttributeName = "com.apple.ResourceFork"; // Use slash to access
    public const string FinderInfoSmbStreamName = "AFP_AfpInfo"; // Use colon to access
    public const string FinderInfoAttributeName = "com.apple.FinderInfo"; // Use slash to access
}
