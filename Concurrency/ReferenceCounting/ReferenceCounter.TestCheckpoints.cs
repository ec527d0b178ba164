/*
 * Optional hooks that ReferenceCounter<T> invokes inside TryGet and during disposal, so tests can
 * pause between those steps.
 */
namespace Concurrency.ReferenceCounting;

public static class ReferenceCounter
{
    public record TestCheckpoints
    {
        public Action? TryGetBeforeBuildReference { get; set; }
        public Action? DisposeBeforeCheckInUse { get; set; }
        public Action? DisposeAfterCheckInUse { get; set; }
    }
}
