using Microsoft.Extensions.Logging;

namespace FileSystemDataGateway.PreCache;

public record L1PreCacheRegulators
{
    public required ITimedRequestRegulator ChunksRequestRegulator { get; init; }

    public required ITimedRequestRegulator MetadataRequestRegulator { get; init; }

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
                name: $"L1PreCacheWriter (chunks)",
                logger: loggerFactory.CreateLogger<TimedRequestRegulator>()
            ),
            MetadataRequestRegulator = metadataRequestRegulator ?? TimedRequestRegulator.ForCustomDuration
            (
                delayInMilliseconds: 10000,
                name: $"L1PreCacheWriter (metadata)",
                logger: loggerFactory.CreateLogger<TimedRequestRegulator>()
            )
        };
}
