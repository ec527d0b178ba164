/*
 * Connects producers to a consumer loop over an IPriorityQueue. EnqueueAsync adds a part and
 * releases the waiter, while ConsumeUntilCancelledAsync blocks on that waiter whenever the queue
 * is empty, then dequeues one part and hands it to the callback. A failing callback is logged and
 * the loop continues. Cancelling the given token rethrows and ends the loop, and disposal stops it
 * at its next check.
 */
using Concurrency;
using Microsoft.Extensions.Logging;

namespace FileSystemDataGateway.Chunks;

public sealed class QueueConsumer(
	IPriorityQueue queue,
	ILogger<QueueConsumer> logger
) : IDisposable
{
	/// <summary>
	/// Set to true around each wait, so outside code can see that the consumer is idle waiting for
	/// work.
	/// </summary>
	public bool IsWaitingForQueueItem;
	public long PartCount => queue.PartCount;

	private readonly ConcurrentWaiter _emptyQueueWaiter = new();

	private readonly ThreadSafeFlag _isDisposed = new();

	public void Dispose()
	{
		if (!_isDisposed.TrySet())
			return;

		_emptyQueueWaiter.Dispose();
	}

	public async ValueTask EnqueueAsync(
		FlushablePart part
	)
	{
		// Checked before enqueuing so that no part is added after the waiter has been disposed.
		if (_isDisposed.Value)
			throw new ObjectDisposedException("Queue is disposed");

		queue.Enqueue(part);
		await _emptyQueueWaiter.ReleaseAsync();
	}

	public async Task ConsumeUntilCancelledAsync(
		Func<FlushablePart, Task> actionAsync,
		CancellationToken token = default
	)
	{
		while (!_isDisposed.Value && !token.IsCancellationRequested)
		{
			try
			{
				await WaitForQueueToBeNonEmpty(token);

				var part = queue.TryDequeue();
				// A null result is skipped, and the loop goes back to waiting.
				if (part is not null)
					await actionAsync(part);
			}
			catch (OperationCanceledException e)
				when (e.CancellationToken == token)
			{
				logger.LogDebug("flushable part consumer cancelled");
				throw;
			}
			catch (Exception e)
			{
				logger.LogError(e, "Failure consuming flushable part");
			}
		}
	}

	public Task ConsumeUntilCancelledAsync(
		Action<FlushablePart> action,
		CancellationToken token = default
	) =>
		ConsumeUntilCancelledAsync(
			part =>
			{
				action(part);
				return Task.CompletedTask;
			},
			token
		);

	private async Task WaitForQueueToBeNonEmpty(CancellationToken token)
	{
		IsWaitingForQueueItem = true;
		if (queue.PartCount == 0 && !_isDisposed.Value)
			await _emptyQueueWaiter.WaitAsync(token);
		IsWaitingForQueueItem = false;
	}
}
