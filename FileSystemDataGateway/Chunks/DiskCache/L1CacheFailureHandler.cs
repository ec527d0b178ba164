/*
 * Decides when repeated cache file creation failures should switch the cache back to its default
 * location. The first failure records a timestamp and warns the user, and a later failure at least
 * _failureTimeout after it triggers the switch. Any successful write clears the timestamp.
 * Consumers watch DiskCacheFailureToken, which is cancelled when the switch succeeds.
 */
using System.Runtime.CompilerServices;
using DateTimeSupport;
using Notifications;

namespace FileSystemDataGateway.Chunks.DiskCache;

public sealed class L1CacheFailureHandler : IL1CacheFailureHandler, IDisposable
{
    private readonly TimeSpan _failureTimeout;
    private readonly IL1CacheConfigProvider _l1CacheConfigProvider;
    private readonly INotificationPublisher _notificationPublisher;
    private readonly ITimeSource _timeSource;
    
    private DateTimeOffset? _oldestFailureTimestamp;
    
    private CancellationTokenSource _tokenSource = new();
    
    public CancellationToken DiskCacheFailureToken => _tokenSource.Token;
    
    public L1CacheFailureHandler(IL1CacheConfigProvider l1CacheConfigProvider, INotificationPublisher notificationPublisher, ITimeSource? timeSource = null, TimeSpan? failureTimeout = null)
    {
        _l1CacheConfigProvider = l1CacheConfigProvider;
        _notificationPublisher = notificationPublisher;
        _timeSource = timeSource ?? DateTimeSupport.SystemTimeSource.Instance;
        _failureTimeout = failureTimeout ?? TimeSpan.FromMinutes(5);
    }
    
    [MethodImpl(MethodImplOptions.Synchronized)]
    public void NotifyCacheWriteSuccess()
    {
        _oldestFailureTimestamp = null;
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void NotifyCacheFileCreationFailure()
    {
        if (_oldestFailureTimestamp == null)
        {
            _oldestFailureTimestamp = _timeSource.UtcNow();
            _notificationPublisher.Publish(
                "The configured cache location is unreachable. If the connection is not restored within 5 minutes, Suite will revert to the default location.");
            return;
        }
        // With the default five minutes, failures at 0:00 and 3:00 only record and wait, while one
        // at 5:00 triggers.
        if ((_timeSource.UtcNow() - _oldestFailureTimestamp) >= _failureTimeout)
        {
            TriggerFailure();
        }
    }

    private void TriggerFailure()
    {
        if (_l1CacheConfigProvider.EnsureValidDiskCacheLocation())
        {
            // The replacement source is installed before the old one is cancelled, so code that
            // reacts to the cancellation and reads DiskCacheFailureToken again gets a live token.
            // The timestamp is cleared even if the fallback fails, so the next failure starts a
            // new window and a new warning.
            var originalTokenSource = _tokenSource;
            _tokenSource = new CancellationTokenSource();
            originalTokenSource.Cancel();
            originalTokenSource.Dispose();
        }
        _oldestFailureTimestamp = null;
    }

    public void Dispose()
    {
        _tokenSource.Dispose();
    }
}
