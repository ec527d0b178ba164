/*
 * Carries one path string naming the new disk cache location.
 */
namespace ServiceApi;

public record SetDiskCacheLocationMessageBody {
    public required string Path { get; init; }
}
