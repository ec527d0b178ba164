/*
 * Public shape of a batch-URL response: each part has a number, expiry, copy source and URL;
 * PartWithUrls also adds upload and download URLs.
 */
namespace FrameApi.Client;

public record CreateUrlBatchResponse
{
    public required List<Part> Parts { get; init; }

    public record Part
    {
        public required int Number { get; init; }

        public required DateTimeOffset ExpiresAt { get; init; }

        public required string CopySource { get; init; }

        public required string CopyUrl { get; init; }

        /// <summary>
        /// Initializers must set this, although null is allowed.
        /// </summary>
        public required CopySourceRange? CopySourceRange { get; init; }
    }

    public record PartWithUrls : Part
    {
        public required string UploadUrl { get; init; }

        public required string DownloadUrl { get; init; }
    }
}
