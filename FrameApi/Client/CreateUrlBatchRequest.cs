/*
 * Request body asking for URLs for a batch of numbered parts, each optionally tied to an existing
 * asset and a range.
 */
using System.Text.Json.Serialization;

namespace FrameApi.Client;

public record CreateUrlBatchRequest
{
    public required List<Part> Parts { get; init; }

    public record Part
    {
        public required int Number { get; init; }

        /// <summary>
        /// Null values are left out of the serialized JSON instead of being written as null.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? OriginalAssetId { get; init; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Range? Range { get; init; }
    }

    public record Range
    {
        public required ulong Start { get; init; }

        public required ulong End { get; init; }

        /// <summary>
        /// Range.Of(0, 99) gives Start 0, End 99, with no ordering check.
        /// </summary>
        public static Range Of(ulong start, ulong end) => new() { Start = start, End = end };
    }
}
