/*
 * Tracks SMB change-notify subscriptions and completes their pending requests when watched folders
 * change or their handles close. SubscribeAsync reuses or creates one subscription per file
 * handle, or one per connection when no handle is given, each holding a snapshot of the watched
 * folder's child identities. Change callbacks from metadata polling and the read cache find
 * matching subscriptions and send an enumerate-directory notification through Observer. A Paused
 * flag allows one notification per pending request until the client subscribes again. Subscription
 * creation, handle-close removal and refresh all take the same one-slot semaphore.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Linq;
using Concurrency;
using FileSystemDataGateway;
using FileSystemDataGateway.Metadata;
using FileSystemDataGateway.Metadata.Cache;
using FileSystemDataGateway.Metadata.Synchronization;
using Prelude;
using SmbFileSystem.SmbHeaderSupport;
using SmbFileSystem.SmbSession;

namespace SmbFileSystem.SmbCommands;

public class ChangeNotifyMonitor : IChangeNotifyMonitor,
    ISmbClosedFileHandlesObserver, IMetadataPollingObserver, IMetadataReadCacheFolderObserver
{
    /// <summary>
    /// One slot, so subscription creation, handle-close removal and the refresh loop never run at
    /// the same time.
    /// </summary>
    private readonly SemaphoreSlim _writeSemaphore = new(1);
    private readonly ConcurrentSet<ChangeNotifySubscription> _subscriptions = [];
    private readonly ISmbFileHandlesRepository _fileHandles;
    private readonly IAsyncIdsRepository _asyncIds;
    private readonly IFileMetadata _fileMetadata;

    public IChangeNotifyObserver? Observer { get; private set; }

    public int SubscriptionCount => _subscriptions.Count;

    public ChangeNotifyMonitor(ISmbFileHandlesRepository fileHandles, IAsyncIdsRepository asyncIds,
        IFileMetadata fileMetadata, IMetadataPolling metadataPolling, IMetadataReadCache metadataReadCache)
    {
        _fileHandles = fileHandles;
        _asyncIds = asyncIds;
        _fileMetadata = fileMetadata;

        // Registering in the constructor means callbacks can arrive before RegisterObserver;
        // NotifySubscription and OnFileHandleClosedAsync then drop their notifications through the
        // null-conditional Observer call.
        _fileHandles.RegisterObserver(this);
        metadataPolling.RegisterObserver(this);
        metadataReadCache.RegisterFolderObserver(this);
    }

    public ChangeNotifyRequest Parse(ReadOnlyMemory<byte> requestPayload)
    {
        var span = requestPayload.Span;
        // Follows the SMB2 CHANGE_NOTIFY layout: flags at offset 2 (only the low byte is tested
        // for the watch-tree bit), output buffer length at 4, the 16-byte file id at 8 and the
        // completion filter at 24.
        return new ChangeNotifyRequest
        {
            WatchTree = span[02] == 1,
            OutputBufferLength = BinaryPrimitives.ReadUInt32LittleEndian(span[04..]),
            FileHandleId = SmbFileHandleId.FromBytes(span[08..]),
            CompletionFilter = (ChangeNotifyCompletionFilter)BinaryPrimitives.ReadUInt32LittleEndian(span[24..])
        };
    }

    public async Task<ChangeNotifyResponse> SubscribeAsync(SmbCommandContext ctx, SmbHeader requestHeader,
        ChangeNotifyRequest request)
    {
        // A handle id already set on the command context takes precedence over the one in the
        // payload.
        var fileHandleId = ctx.FileHandleId ?? request.FileHandleId;
        // The all-ones id means no handle; the subscription then watches the root folder and is
        // keyed by connection instead of handle.
        var fileHandle = fileHandleId == SmbFileHandleId.MaxValue
            ? null
            : _fileHandles.RequireSmbFileHandle(fileHandleId);

        // Handle-less subscriptions match on connection id alone, so each connection has at most
        // one root subscription, found here.
        var existingSubscription =
            _subscriptions.FirstOrDefault(it => fileHandle == null
                ? it.FileHandle == null && it.ConnectionId == ctx.ConnectionId
                : it.FileHandle?.Id == fileHandleId);

        if (existingSubscription != null)
        {
            // Only a subscription that was notified since its last request gets a fresh async id
            // and header; a still-pending one answers with its existing async id.
            if (existingSubscription.Paused.TryUnset())
            {
                existingSubscription.AsyncId = _asyncIds.Next();
                existingSubscription.RequestHeader = requestHeader;
            }

            return new ChangeNotifyResponse
            {
                SmbStatus = SmbStatus.STATUS_PENDING,
                AsyncId = existingSubscription.AsyncId
            };
        }

        var newSubscription =
            await LoadNewSubscriptionAsync(ctx, fileHandle, requestHeader, request);

        return new ChangeNotifyResponse
        {
            SmbStatus = SmbStatus.STATUS_PENDING,
            AsyncId = newSubscription.AsyncId
        };
    }

    private async Task<ChangeNotifySubscription> LoadNewSubscriptionAsync(SmbCommandContext ctx,
        SmbFileHandle? fileHandle, SmbHeader requestHeader, ChangeNotifyRequest request)
    {
        // Held while listing the children so a concurrent refresh or close cannot interleave with
        // building and adding the new subscription.
        using var _ = await _writeSemaphore.AcquireSlotAsync();

        // Falls back to the root node when there is no handle, matching the handle-less case in
        // SubscribeAsync.
        var fileNodeIdentity = fileHandle?.FileNodeIdentity ?? _fileMetadata.GetRootFileNodeIdentity();
        var fileNodeIdentities = await FetchChildrenFileNodeIdentities(fileNodeIdentity);

        var subscription = new ChangeNotifySubscription
        {
            ConnectionId = ctx.ConnectionId,
            AsyncId = _asyncIds.Next(),
            FileHandle = fileHandle,
            RequestHeader = requestHeader,
            FileNodeIdentities = fileNodeIdentities
        };

        _subscriptions.Add(subscription);
        return subscription;
    }

    public void RegisterObserver(IChangeNotifyObserver observer)
    {
        Observer = observer;
    }

    public void OnFileNodeChange(IFileNodeIdentity fileNodeIdentity)
    {
        // Matches against the child snapshot, so a subscription reacts to changes of direct
        // children of its watched folder, not the folder itself.
        _subscriptions
            .Where(it => it.FileNodeIdentities.Contains(fileNodeIdentity))
            .ForEach(NotifySubscription);
    }

    public void OnFolderContentsUpdated(string assetId)
    {
        // Subscriptions whose FileNodeIdentity is null or has no asset id never match here.
        _subscriptions
            .Where(it => it.FileNodeIdentity?.TryGetAssetId(out var id) == true && id == assetId)
            .ForEach(NotifySubscription);
    }

    public async Task OnFileHandleClosedAsync(SmbFileHandle handle)
    {
        using var _ = await _writeSemaphore.AcquireSlotAsync();

        // FirstOrDefault removes at most one subscription per closed handle.
        var subscription =
            _subscriptions.FirstOrDefault(it =>
                it.FileHandle?.Id == handle.Id);

        if (subscription == null)
        {
            return;
        }

        _subscriptions.Remove(subscription);

        // STATUS_NOTIFY_CLEANUP tells the client its pending change-notify ended because the
        // handle closed; it is sent even if the subscription was paused.
        var notification = new ChangeNotification
        {
            Subscription = subscription,
            Response = new ChangeNotifyResponse
            {
                SmbStatus = SmbStatus.STATUS_NOTIFY_CLEANUP,
                AsyncId = subscription.AsyncId,
                Events = []
            }
        };

        Observer?.OnNotification(notification);
    }

    public async Task NotifyRefreshAsync(HashSet<string> changedAssetIds, CancellationToken token = default)
    {
        using var _ = await _writeSemaphore.AcquireSlotAsync(token);

        // Each subscription's child snapshot is re-listed before notifying, so later
        // OnFileNodeChange calls see children added since subscribing.
        foreach (var subscription in _subscriptions)
        {
            var fileNodeIdentities = await FetchChildrenFileNodeIdentities(
                subscription.FileNodeIdentity ?? _fileMetadata.GetRootFileNodeIdentity(), token);
            subscription.FileNodeIdentities = fileNodeIdentities;
            NotifySubscription(subscription);
        }
    }

    private async Task<ConcurrentSet<IFileNodeIdentity>> FetchChildrenFileNodeIdentities(
        IFileNodeIdentity parentFileNodeIdentity,
        CancellationToken token = default)
    {
        // The listed children are projected to their identities and collected into a concurrent
        // set so OnFileNodeChange can look them up while other code updates them.
        return (await _fileMetadata.ListDirectoryChildrenAsync(parentFileNodeIdentity, token))
            .TrySelect(it => it.FileNodeIdentity)
            .ToConcurrentSet();
    }

    private void UpdateSubscription(ChangeNotifySubscription subscription, FileNode fileNode)
    {
        subscription.FileNodeIdentities.Add(fileNode.FileNodeIdentity);
    }

    private void NotifySubscription(ChangeNotifySubscription subscription)
    {
        // TrySet fails when already paused, so repeated changes produce one notification until
        // SubscribeAsync unpauses the subscription.
        if (!subscription.Paused.TrySet())
        {
            return;
        }

        var notification = new ChangeNotification
        {
            Subscription = subscription,
            Response = new ChangeNotifyResponse
            {
                SmbStatus = SmbStatus.STATUS_NOTIFY_ENUM_DIR,
                AsyncId = subscription.AsyncId,
                Events = []
            }
        };

        Observer?.OnNotification(notification);
    }
}
