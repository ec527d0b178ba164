/*
 * Holds cache age and refresh timings for streaming on and off, and derives two values from the
 * streaming-on settings.
 */
using DateTimeSupport;
using System;

namespace FileSystemDataGateway.Metadata.Cache;

public class AssetCacheLifecycleConfig(ITimeSource timeSource) : IAssetCacheLifecycleConfig
{
    public TimeSpan StreamingDisabledMaxAge { get; init; }
    public TimeSpan StreamingDisabledRefreshInterval { get; init; }

    public TimeSpan StreamingEnabledMaxAge { get; init; }
    public TimeSpan StreamingEnabledRefreshInterval { get; init; }
    public TimeSpan StreamingEnabledLastAccessedWindow { get; init; }

    /// <summary>
    /// Uses the shorter span: a refresh interval of 60s and a window of 300s give Now minus 60
    /// seconds.
    /// </summary>
    public DateTimeOffset StreamingEnabledLastAccessedCutoff =>
        timeSource.Now() - TimeSpan.FromSeconds(Math.Min(StreamingEnabledRefreshInterval.TotalSeconds, StreamingEnabledLastAccessedWindow.TotalSeconds));

    /// <summary>
    /// Ten percent of the refresh interval, truncated: 60s gives 6, and anything under 10s gives 0.
    /// </summary>
    public int StreamingEnabledPollFolderLimit => (int)(StreamingEnabledRefreshInterval.TotalSeconds * 0.1);

}
