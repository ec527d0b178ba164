/*
 * Carries the disk cache size as a possibly fractional number of gigabytes.
 */
namespace ServiceApi;

public record SetDiskCacheSizeMessageBody {
    public required double SizeGB { get; init; }
}
