using Concurrency;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace SmbFileSystem.SmbCommands;

/// <summary>
/// An unbounded queue for SMB commands that ensures they are executed in order.
/// </summary>
/// <param name="handleCommandsAsync">Delegate to handle the requests in their background thread. This logic should not throw.</param>
public sealed class SmbCommandQueue : IDisposable
{
	/// <summary>
	/// An unbounded channel means writers never wait for the consumer. Items are only refused after
	/// the writer is completed.
	/// </summary>
	public readonly Channel<SmbCommandQueueRequest> Channel = System.Threading.Channels.Channel.CreateUnbounded<SmbCommandQueueRequest>();
	public readonly Task Consumer;

	public SmbCommandQueue(Func<SmbCommandQueueRequest, Task> handleCommandsAsync, ILogger logger)
	{
		// One consumer reads the channel, so each command is awaited before the next is taken, in
		// the order written.
		Consumer = Channel.Reader.ConsumeUntilCancelledAsync(
			async queueRequest =>
			{
				// The queue reference is released only after the handler completes, including when
				// the handler throws.
				using (queueRequest.QueueReference)
				{
					// This delegate should catch all of its own exceptions, if it doesn't it's a bug in that
					// layer, the loop is likely to end and we will next see the SmbSession being closed.
					// If we were go out of our way here to catch exceptions and ignore them
					// the most likely outcome is weird errors that are difficult to diagnose.
					await handleCommandsAsync(queueRequest);
				}
			},
			CancellationToken.None,
			logger);

	}
	public void Dispose()
	{
		// TryComplete stops new writes while leaving already queued items readable. It can be
		// called more than once.
		Channel.Writer.TryComplete();
	}
}
