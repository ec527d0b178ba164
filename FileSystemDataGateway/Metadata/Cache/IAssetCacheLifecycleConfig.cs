namespace FileSystemDataGateway.Metadata.Cache;

/// <summary>
///     Tunes background eviction and refresh of asset metadata, driven by whether a streaming
///     session is active.
/// </summary>
public interface IAssetCacheLifecycleConfig
{
    #region Slow polling

    /// <summary>Maximum age of cached data when no streaming session is active.</summary>
    public TimeSpan StreamingDisabledMaxAge { get; init; }

    /// <summary>How often the background polling loop wakes when no streaming session is active.</summary>
    public TimeSpan StreamingDisabledRefreshInterval { get; init; }
    #endregion

    #region short polling

    /// <summary>Maximum age of cached data while a streaming session is active.</summary>
    public TimeSpan StreamingEnabledMaxAge { get; init; }

    /// <summary>How often the background loop wakes while a streaming session is active.</summary>
    public TimeSpan StreamingEnabledRefreshInterval { get; init; }

    /// <summary>Window of recently accessed folders that are refreshed while streaming.</summary>
    public TimeSpan StreamingEnabledLastAccessedWindow { get; init; }

    /// <summary>Moment after which a folder must have been accessed to be polled.</summary>
    public DateTimeOffset StreamingEnabledLastAccessedCutoff { get; }

    /// <summary>Maximum number of folders polled per refresh.</summary>
    public int StreamingEnabledPollFolderLimit { get; }
    #endregion
}
