/*
 * Hands out cancellation token sources and cancellable pointers, each registered with a deadline
 * of the current time plus the interrupt timeout. A background runner started in the constructor
 * calls ExpireEntries every interval. Each sweep drops entries whose source is already disposed,
 * and cancels then drops those whose deadline has passed. Dispose disposes only the runner and
 * does not cancel the registered entries.
 */
using System.Collections.Concurrent;
using Concurrency;
using DateTimeSupport;
using Microsoft.Extensions.Logging;

namespace FileSystemSupport;

public interface IFileSystemRequestInterrupt
{
    CancellationTokenSource CreateToken();
    CancellablePointer CreateCancellablePointer(IntPtr pointer);
}

// This class is used to periodically cancel requests from FUSE that are not expected to finish
// within a specific time, as FUSE is not able to handle long requests without artifacts.
public class FileSystemRequestInterrupt : IFileSystemRequestInterrupt, IDisposable
{
    private const int DefaultMaxRequestSecondsBeforeInterrupt = 9 * 60; // FUSE "hangs" after 10 minutes

    private readonly ITimeSource _timeSource;
    /// <summary>
    /// Keys are fresh wrapper objects without an Equals override, so each registration is a
    /// separate entry compared by reference.
    /// </summary>
    private readonly ConcurrentDictionary<IInterruptSource, DateTimeOffset> _expirations = new();
    private readonly TimeSpan _interruptTimeout;
    private readonly TimeSpan _defaultInterval = TimeSpan.FromSeconds(10);

    public int Count => _expirations.Count;

    public FileSystemRequestInterrupt(ITimeSource timeSource, ILogger<FileSystemRequestInterrupt> logger, TimeSpan? interruptTimeout = null,
        TimeSpan? interval = null)
    {
        _timeSource = timeSource;
        // The default is 540 seconds, so with the 10 second interval a request is cancelled on the
        // first sweep at or after 540 seconds, roughly by 550 seconds.
        _interruptTimeout = interruptTimeout ?? TimeSpan.FromSeconds(DefaultMaxRequestSecondsBeforeInterrupt);
        ExpireEntriesRunner = new BackgroundTaskRunner(ExpireEntries, interval ?? _defaultInterval, logger);
        ExpireEntriesRunner.TryStart();
    }

    public void Dispose()
    {
        ExpireEntriesRunner.Dispose();
    }

    public BackgroundTaskRunner ExpireEntriesRunner { get; }

    public CancellationTokenSource CreateToken()
    {
        var result = new CancellationTokenSource();
        _expirations.TryAdd(new TokenSourceInterruptSource(result), _timeSource.UtcNow() + _interruptTimeout);
        return result;
    }

    public CancellablePointer CreateCancellablePointer(nint pointer)
    {
        var result = CancellablePointer.From(pointer);
        _expirations.TryAdd(new CancellablePointerInterruptSource(result), _timeSource.UtcNow() + _interruptTimeout);
        return result;
    }


    private interface IInterruptSource
    {
        void Cancel();
        bool IsDisposed();
    }

    private class TokenSourceInterruptSource : IInterruptSource
    {
        private readonly CancellationTokenSource _tokenSource;

        public TokenSourceInterruptSource(CancellationTokenSource tokenSource)
        {
            _tokenSource = tokenSource;
        }

        public void Cancel()
        {
            _tokenSource.Cancel();
        }

        public bool IsDisposed()
        {
            try
            {
                // Reading Token on a disposed source throws ObjectDisposedException, which is how
                // disposal is detected here.
                _ = _tokenSource.Token;
                return false;
            }
            catch (ObjectDisposedException)
            {
                return true;
            }
        }
    }

    private class CancellablePointerInterruptSource : IInterruptSource
    {
        private readonly CancellablePointer _pointer;

        public CancellablePointerInterruptSource(CancellablePointer pointer)
        {
            _pointer = pointer;
        }

        public void Cancel()
        {
            _pointer.Cancel();
        }

        public bool IsDisposed()
        {
            // Reports the pointer's final disposal, not merely its cancellation.
            return _pointer.IsDisposed;
        }
    }

    private void ExpireEntries()
    {
        var now = _timeSource.UtcNow();
        // Enumerating a ConcurrentDictionary tolerates the removals made inside this loop and
        // additions from other threads.
        foreach (var (key, value) in _expirations)
        {
            // Sources whose owners already disposed them are dropped without being cancelled.
            if (key.IsDisposed())
            {
                _expirations.TryRemove(key, out _);
                continue;
            }
            // A deadline 540 seconds after creation is skipped at 539 seconds and cancelled at 540
            // seconds or later.
            if (now < value)
            {
                continue;
            }
            key.Cancel();
            _expirations.TryRemove(key, out _);
        }
    }
}
