/*
 * Holds one copy part as an original asset id, a part number and a range, all set at creation.
 */
using FrameApi.Client;

namespace FileSystemDataGateway.Chunks;

public record CopyPartSpec
{
    public required string OriginalAssetId { get; init; }
    public required int PartNumber { get; init; }
    public required CreateUrlBatchRequest.Range Range { get; init; }
}
