/*
 * Holds the default retry limit for GetOrCreate and optional hooks it invokes at race-prone
 * points, so tests can force interleavings.
 */
namespace Concurrency.ReferenceCounting;

public static class ConcurrentReferenceCounterDictionary
{
    public const int MaxGetOrCreateAttempts = 10000;

    public record TestCheckpoints
    {
        public Action? BeforeAddNew { get; set; }
        public Action? BeforeRetry { get; set; }
        public Action? BeforeRemove { get; set; }
    }
}
