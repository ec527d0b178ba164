/*
 * Rate limiter that awaits a permit count; when IsActive is true, Statistics and
 * ActiveRateLimitMbps are declared non-null for nullable flow analysis.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading.RateLimiting;

namespace FrameApi.RateLimiting;

public interface IRateLimiter
{
    [MemberNotNullWhen(true, nameof(Statistics), nameof(ActiveRateLimitMbps))]
    bool IsActive { get; }
    int? ActiveRateLimitMbps { get; }
    RateLimiterStatistics? Statistics { get; }
    ValueTask AcquireAsync(int permitCount, CancellationToken cancellationToken = default);
}
