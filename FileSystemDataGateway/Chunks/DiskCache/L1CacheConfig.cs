/*
 * Holds the disk cache settings: a required default directory, an optional configured directory,
 * fixed five-second cleanup and heartbeat intervals, and a 250 GB default usage cap. It can create
 * either directory, and a separate record carries only a required max usage in bytes.
 */
namespace FileSystemDataGateway.Chunks.DiskCache;

public record L1CacheConfig
{
    public required string DefaultLocation { get; init; }
    public string? ConfiguredLocation { get; init; }

    public TimeSpan CleanupInterval => DefaultCleanupInterval;
    private static readonly TimeSpan DefaultCleanupInterval = TimeSpan.FromSeconds(5);

    public TimeSpan HeartbeatInterval => DefaultHeartbeatInterval;
    private static readonly TimeSpan DefaultHeartbeatInterval = TimeSpan.FromSeconds(5);

    public static readonly long DefaultMaxDiskUsageBytes = Prelude.ByteSize.FromGigaBytes(250);
    /// <summary>
    /// Returns false both when no location is set and when creating it throws, so a false result
    /// does not say which.
    /// </summary>
    public bool TryCreateConfiguredLocation()
    {
        try
        {
            if (ConfiguredLocation is null)
            {
                return false;
            }

            Directory.CreateDirectory(ConfiguredLocation);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Unlike the configured location, a failure here is rethrown, wrapped with the path.
    /// </summary>
    public void CreateDefaultDiskCacheLocation()
    {
        try
        {
            Directory.CreateDirectory(DefaultLocation);
        }
        catch (Exception e)
        {
            throw new Exception("Unable to create disk cache at default location \"" + DefaultLocation + "\"", e);
        }
    }
}

public record L1CacheConfigJson
{
    public required long MaxDiskUsageBytes { get; init; }
}
