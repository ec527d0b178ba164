namespace FileSystemDataGateway.Drives;

/// <summary>
/// The choices of the Customer as to what they want mounted at which point on the host computer
/// </summary>
public record DriveConfig
{
    /// <summary>
    /// Required members must be set at construction or the code won't compile.
    /// </summary>
    public required string AccountId { get; init; }
    public required string ProjectId { get; init; }
    public required string MountPointName { get; init; }
    public required string RootAssetId { get; init; }
    public required bool IsWindowsCompatabilityEnabled { get; init; }
    /// <summary>
    /// The only member an initializer may omit; it stays null unless set.
    /// </summary>
    public string? MountPointLetter { get; init; }
}
