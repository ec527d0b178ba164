/*
 * Passes string notifications from publishers to readers through an unbounded in-memory channel,
 * with writing and reading on separate interfaces and Dispose closing the stream.
 */
using System.Threading.Channels;

namespace Notifications;

public interface INotificationPublisher
{
    void Publish(string notification);
}

public interface INotificationPublisherReader
{
    ChannelReader<string> Reader { get; }
}

public class NotificationPublisher : INotificationPublisherReader, INotificationPublisher, IDisposable
{
    private readonly Channel<string> _channel = Channel.CreateUnbounded<string>();
    public ChannelReader<string> Reader => _channel.Reader;
    public void Dispose()
    {
        // Readers can still drain queued items, then their reads end, and repeated Dispose calls
        // do not throw.
        _channel.Writer.TryComplete();
    }
    public void Publish(string notification)
    {
        // TryWrite on an unbounded channel fails only after completion, so notifications published
        // after Dispose are silently dropped.
        _channel.Writer.TryWrite(notification);
    }
}
