/*
 * Holds two timed request regulators, one for chunk requests and one for metadata requests, and
 * builds default ones under the log name L1PreCacheWriter.
 */
using Microsoft.Extensions.Logging;

namespace FileSystemDataGateway.PreCache;

public record L1PreCacheRegulators
{
    public required ITimedRequestRegulator ChunksRequestRegulator { get; init; }

    public required ITimedRequestRegulator MetadataRequestRegulator { get; init; }

    /// <summary>
    /// Each argument left null is replaced by a new regulator whose logger comes from the factory.
    /// The metadata default targets 10000 ms per request, and the chunks default takes its target
    /// from ForChunks.
    /// </summary>
    public static L1PreCacheRegulators Default
    (
        ILoggerFactory loggerFactory,
        ITimedRequestRegulator? chunksRequestRegulator = null,
        ITimedRequestRegulator? metadataRequestRegulator = null
     ) =>
        new()
        {
            ChunksRequestRegulator = chunksRequestRegulator ?? TimedRequestRegulator.ForChunks
            (
                regulatorNameToLog: $"L1PreCacheWriter (chunks)",
                logger: loggerFactory.CreateLogger<TimedRequestRegulator>()
            ),
            MetadataRequestRegulator = metadataRequestRegulator ?? TimedRequestRegulator.ForCustomDuration
            (
                targetRequestDurationMillis: 10000,
                regulatorNameToLog: $"L1PreCacheWriter (metadata)",
                logger: loggerFactory.CreateLogger<TimedRequestRegulator>()
            )
        };
}
