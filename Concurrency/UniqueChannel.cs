using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Channels;

namespace Concurrency;

/// <summary>
/// A channel that only allows unique items to be written to it.
/// </summary>
/// <typeparam name="T">
/// The type of items in the channel. Must have an appropriate equality comparer.
/// There is no restriction on the type per-se, but if instances of T are reference types, they are compared using
/// reference equality unless they override Equals(object) and GetHashCode() methods.
/// </typeparam>
public sealed class UniqueChannel<T> : Channel<T>
{
    /// <summary>
    /// Holds the items currently queued. Entries leave on read, so an equal item can be written
    /// again once taken.
    /// </summary>
    private readonly ConcurrentDictionary<T, bool> _uniqueItemsInChannel;
    public int DictionaryCount => _uniqueItemsInChannel.Count;
    private readonly Channel<T> _channel = Channel.CreateUnbounded<T>();

    /// <param name="comparer">A custom comparer for the dictionary holding unique items.</param>
    public UniqueChannel(IEqualityComparer<T>? comparer = null)
    {
        // A null comparer uses the default equality for T.
        _uniqueItemsInChannel = new ConcurrentDictionary<T, bool>(comparer);
        Reader = new UniqueChannelReader(this);
        Writer = new UniqueChannelWriter(this);
    }

    private sealed class UniqueChannelReader : ChannelReader<T>
    {
        private readonly UniqueChannel<T> _parent;

        public UniqueChannelReader(UniqueChannel<T> parent)
        {
            _parent = parent;
        }

        public override bool TryRead([MaybeNullWhen(false)] out T item)
        {
            if (!_parent._channel.Reader.TryRead(out item)) return false;
            // Removed only after the read succeeds, so an equal write stays rejected while the
            // item is still queued.
            _parent._uniqueItemsInChannel.TryRemove(item, out _);
            return true;
        }

        public override Task Completion => _parent._channel.Reader.Completion;
        public override bool CanCount => _parent._channel.Reader.CanCount;
        public override bool CanPeek => _parent._channel.Reader.CanPeek;
        public override int Count => _parent._channel.Reader.Count;
        /// <summary>
        /// Peeking leaves the item tracked as queued.
        /// </summary>
        public override bool TryPeek([MaybeNullWhen(false)] out T item) => _parent._channel.Reader.TryPeek(out item);

        public override ValueTask<bool> WaitToReadAsync(CancellationToken cancellationToken = default) =>
            _parent._channel.Reader.WaitToReadAsync(cancellationToken);
    }

    private sealed class UniqueChannelWriter : ChannelWriter<T>
    {
        private readonly UniqueChannel<T> _parent;

        public UniqueChannelWriter(UniqueChannel<T> parent)
        {
            _parent = parent;
        }

        /// <summary>
        /// Returns false both for a duplicate and for a completed channel; callers cannot tell
        /// which.
        /// </summary>
        public override bool TryWrite(T item)
        {
            // The set is claimed first, so of two concurrent equal writes only one reaches the
            // inner channel.
            if (!_parent._uniqueItemsInChannel.TryAdd(item, true)) return false;
            if (_parent._channel.Writer.TryWrite(item)) return true;
            // Rolled back when the inner writer refuses, so the set never holds an item that was
            // not queued.
            _parent._uniqueItemsInChannel.TryRemove(item, out _);
            return false;
        }

        /// <summary>
        /// Completion passes to the inner channel, and the reader's Completion follows it.
        /// </summary>
        public override bool TryComplete(Exception? error = null) => _parent._channel.Writer.TryComplete(error);

        public override ValueTask WriteAsync(T item, CancellationToken cancellationToken = default)
        {
            if (cancellationToken.IsCancellationRequested) return ValueTask.FromCanceled(cancellationToken);
            // An item already present in the channel is not written again.
            if (!_parent._uniqueItemsInChannel.TryAdd(item, true)) return default;
            // The inner channel is unbounded, so TryWrite fails only after completion. WriteAsync
            // then reports that as an error instead of returning false.
            if (_parent._channel.Writer.TryWrite(item)) return default;
            _parent._uniqueItemsInChannel.TryRemove(item, out _);
            return _parent._channel.Writer.WriteAsync(item, cancellationToken);
        }

        public override ValueTask<bool> WaitToWriteAsync(CancellationToken cancellationToken = default) =>
            _parent._channel.Writer.WaitToWriteAsync(cancellationToken);
    }
}
