/*
 * Groups separate rate limiters for download and upload traffic.
 */
namespace FrameApi.RateLimiting;

public interface IRateLimiters
{
    IRateLimiter DownloadRateLimiter { get; }
    IRateLimiter UploadRateLimiter { get; }
}
