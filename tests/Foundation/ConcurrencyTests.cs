/*
 * Exercises the Concurrency helpers with real timing: BackgroundTaskRunner,
 * ConcurrentQueueChannel, DynamicSemaphore, ConcurrentWaiter and the ConsumeUntilCancelledAsync
 * channel extension. TaskCompletionSource gates let a test hold an item mid-run and assert what is
 * visible at that moment. Every wait is bounded by the shared Timeout, so a broken helper fails
 * instead of hanging. WaitUntil, also used by LoggingTests, polls a condition where there is no
 * event to await.
 */
using System.Threading.Channels;
using Concurrency;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Tests.Foundation;

public class ConcurrencyTests
{
    /// <summary>
    /// Upper bound for every await in these tests; passing runs finish far sooner.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task BackgroundTaskRunner_RepeatsAfterAThrowingRun_AndStartsAgainAfterStop()
    {
        var runs = 0;
        // RunContinuationsAsynchronously stops the awaiting test from resuming inline on the
        // runner's thread when TrySetResult is called.
        var reachedThree = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        using var runner = new BackgroundTaskRunner(() =>
        {
            // Interlocked is used because the test thread reads runs as well. The gate completes
            // on the third run, which proves the runner keeps repeating although every run throws.
            if (Interlocked.Increment(ref runs) == 3) reachedThree.TrySetResult();
            throw new InvalidOperationException("every run fails");
        }, TimeSpan.FromMilliseconds(10), NullLogger.Instance);

        Assert.True(runner.TryStart());
        // A second TryStart while the runner is active returns false and starts no second loop.
        Assert.False(runner.TryStart());
        await reachedThree.Task.WaitAsync(Timeout);

        await runner.TryStopAndWaitAsync();
        Assert.False(runner.IsRunnerActive);
        // Once the stop has been awaited, the count must not move. The 50 ms delay spans five 10
        // ms intervals in which a live loop would have run again.
        var runsWhenStopped = Volatile.Read(ref runs);
        await Task.Delay(50);
        Assert.Equal(runsWhenStopped, Volatile.Read(ref runs));

        // A stopped runner can be started again and resumes running.
        Assert.True(runner.TryStart());
        Assert.True(runner.IsRunnerActive);
        await WaitUntil(() => Volatile.Read(ref runs) > runsWhenStopped);
    }

    [Fact]
    public async Task ConcurrentQueueChannel_ConsumesInOrder_CountsTheRunningItem_AndEmptiesOnDispose()
    {
        var consumed = new List<int>();
        var firstStarted = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var releaseFirst = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Item 1 blocks on releaseFirst, which keeps items 2 and 3 queued behind it. The list is
        // locked because the consumer adds to it from another thread.
        using var queue = new ConcurrentQueueChannel<int>(async (item, _) =>
        {
            if (item == 1)
            {
                firstStarted.TrySetResult();
                await releaseFirst.Task;
            }

            lock (consumed) consumed.Add(item);
        }, NullLogger.Instance);

        queue.Enqueue(1);
        queue.Enqueue(2);
        queue.Enqueue(3);
        await firstStarted.Task.WaitAsync(Timeout);
        // The count includes the item being processed, so it is 3 while item 1 is held, not 2.
        Assert.Equal(3, queue.Count);

        // The empty-wait is taken while item 1 is held, so it is still pending. It completes only
        // after all three items are consumed.
        var empty = queue.WaitUntilEmptyAsync();
        Assert.False(empty.IsCompleted);
        releaseFirst.SetResult();
        await empty.WaitAsync(Timeout);

        Assert.Equal(0, queue.Count);
        // Items run one at a time, in the order they were enqueued.
        Assert.Equal([1, 2, 3], consumed);

        // Dispose empties the queue at once; DisposalCompleteAsync waits for the running item, the rest are dropped.
        releaseFirst = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        firstStarted = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        queue.Enqueue(1);
        queue.Enqueue(4);
        await firstStarted.Task.WaitAsync(Timeout);
        // Disposing while item 1 is held drops item 4. A later Enqueue adds nothing, so the count
        // is 0 and the empty-wait is already complete.
        queue.Dispose();
        queue.Enqueue(5);
        Assert.Equal(0, queue.Count);
        Assert.True(queue.WaitUntilEmptyAsync().IsCompleted);
        // DisposalCompleteAsync stays pending until the running item finishes, which happens here
        // when releaseFirst is set.
        Assert.False(queue.DisposalCompleteAsync.IsCompleted);
        releaseFirst.SetResult();
        await queue.DisposalCompleteAsync.WaitAsync(Timeout);
        // Only the second run of item 1 was added; items 4 and 5 never ran.
        Assert.Equal([1, 2, 3, 1], consumed);
    }

    [Fact]
    public async Task DynamicSemaphore_RaisingTheTargetFromZero_WakesTheWaiter()
    {
        var semaphore = new DynamicSemaphore();
        // With zero slots, TryAcquireSlot returns null and the async acquire has to wait.
        semaphore.SetTotalSlotCount(0);

        var waiting = semaphore.AcquireSlotAsync();
        Assert.Null(semaphore.TryAcquireSlot());
        Assert.False(waiting.IsCompleted);

        // Raising the total to one hands that slot to the waiting acquire.
        semaphore.SetTotalSlotCount(1);
        var slot = await waiting.WaitAsync(Timeout);
        Assert.Equal(1, semaphore.SlotsInUse);

        // The total shrinks while the slot is held, then the slot is disposed twice. Both counts
        // end at 0, so the second Dispose does not push SlotsInUse below zero.
        semaphore.SetTotalSlotCount(0);
        slot.Dispose();
        slot.Dispose();
        Assert.Equal(0, semaphore.SlotsInUse);
        Assert.Equal(0, semaphore.AvailableSlots);
    }

    [Fact]
    public async Task ConcurrentWaiter_KeepsAReleaseThatCameBeforeTheWait()
    {
        using var waiter = new ConcurrentWaiter();
        // There are two releases before any wait. The first wait completes at once, but the next
        // one still blocks, so the two early releases left only one pending.
        await waiter.ReleaseAsync();
        await waiter.ReleaseAsync();

        await waiter.WaitAsync(CancellationToken.None).WaitAsync(Timeout);

        var second = waiter.WaitAsync(CancellationToken.None);
        Assert.False(second.IsCompleted);
        await waiter.ReleaseAsync();
        await second.WaitAsync(Timeout);
    }

    [Fact]
    public async Task ConsumeUntilCancelledAsync_GoesOnAfterAFailingItem_AndReturnsWhenTheChannelCompletes()
    {
        var channel = Channel.CreateUnbounded<int>();
        var consumed = new List<int>();
        // The handler throws for item 2. The consumer logs it, goes on to item 3, and returns once
        // the writer completes and the channel drains.
        var consuming = channel.Reader.ConsumeUntilCancelledAsync(item =>
        {
            if (item == 2) throw new InvalidOperationException("bad item");
            consumed.Add(item);
        }, CancellationToken.None, NullLogger.Instance);

        Assert.False(consuming.IsCompleted);
        foreach (var item in new[] { 1, 2, 3 }) channel.Writer.TryWrite(item);
        channel.Writer.Complete();

        await consuming.WaitAsync(Timeout);
        Assert.Equal([1, 3], consumed);

        using var cancellation = new CancellationTokenSource();
        var cancelled = Channel.CreateUnbounded<int>().Reader
            .ConsumeUntilCancelledAsync(_ => Task.CompletedTask, cancellation.Token, NullLogger.Instance);
        // Cancelling the token ends an idle consume with an OperationCanceledException that
        // carries that same token.
        cancellation.Cancel();
        var exception = await Assert.ThrowsAnyAsync<OperationCanceledException>(() => cancelled.WaitAsync(Timeout));
        Assert.Equal(cancellation.Token, exception.CancellationToken);
    }

    /// <summary>
    /// Polls every 10 ms and fails the test through an assertion once Timeout passes without the
    /// condition holding.
    /// </summary>
    internal static async Task WaitUntil(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow + Timeout;
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "condition not met in time");
            await Task.Delay(10);
        }
    }
}
