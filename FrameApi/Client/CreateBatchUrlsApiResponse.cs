/*
 * Deserialization shape for a batch-URL response, read with Newtonsoft.Json: each numbered part
 * has an expiry, a copy source and copy URL, plus an optional range and upload and download URLs.
 */
using Newtonsoft.Json;

namespace FrameApi.Client;

internal record CreateBatchUrlsApiResponse
{
    public required List<Part> Parts { get; init; }

    public record Part
    {
        public required int Number { get; init; }

        public required DateTimeOffset ExpiresAt { get; init; }

        public required string CopySource { get; init; }

        public required string CopyUrl { get; init; }

        /// <summary>
        /// Required.Default lets the JSON leave this out or set it to null.
        /// </summary>
        [JsonProperty(Required = Required.Default)]
        public string? CopySourceRange { get; init; }

        [JsonProperty(Required = Required.Default)]
        public string? UploadUrl { get; init; }

        [JsonProperty(Required = Required.Default)]
        public string? DownloadUrl { get; init; }
    }
}
