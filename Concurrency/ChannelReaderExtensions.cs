using System.Threading.Channels;
using Microsoft.Extensions.Logging;

namespace Concurrency;

public static class ChannelReaderExtensions
{
    /// <summary>
    /// Consumes the items in order, one at a time, until the channel is completed and drained (returns) or
    /// <paramref name="token"/> is cancelled (throws). A failing consumer call is logged and the loop goes on.
    /// </summary>
    public static async Task ConsumeUntilCancelledAsync<T>(
        this ChannelReader<T> reader,
        Func<T, Task> consumer,
        CancellationToken token,
        ILogger logger)
    {
        while (await reader.WaitToReadAsync(token))
        {
            while (reader.TryRead(out var item))
            {
                // Checked per item, so cancellation stops even a batch that is already readable.
                token.ThrowIfCancellationRequested();
                try
                {
                    await consumer(item);
                }
                catch (OperationCanceledException e) when (e.CancellationToken == token)
                {
                    throw;
                }
                catch (Exception e)
                {
                    logger.LogError(e, "Failure consuming channel item");
                }
            }
        }
    }

    /// <summary>
    /// Synchronous-consumer form of the overload above.
    /// </summary>
    public static Task ConsumeUntilCancelledAsync<T>(
        this ChannelReader<T> reader,
        Action<T> consumer,
        CancellationToken token,
        ILogger logger) =>
        reader.ConsumeUntilCancelledAsync(
            item =>
            {
                consumer(item);
                return Task.CompletedTask;
            },
            token,
            logger);
}
