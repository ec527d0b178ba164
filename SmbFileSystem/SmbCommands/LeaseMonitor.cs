/*
 * Tracks lease subscriptions for open SMB file handles and raises lease-break notifications when
 * the watched file changes. SubscribeAsync records one subscription per handle, bound to the
 * identity of the handle's parent node, and closing the handle removes it. Three change sources
 * feed NotifySubscription: node changes by id, cache content updates by asset id, and polling
 * refreshes of asset-id sets. NotifySubscription fires at most once per subscription and passes
 * the break to the registered observer. Adds and removes are serialized by a semaphore, while the
 * change handlers read the concurrent set directly.
 */
using Concurrency;
using FileSystemDataGateway;
using FileSystemDataGateway.Metadata;
using FileSystemDataGateway.Metadata.Cache;
using FileSystemDataGateway.Metadata.Synchronization;
using Prelude;
using SmbFileSystem.SmbSession;
using SmbFileSystem.SmbSupport;

namespace SmbFileSystem.SmbCommands;

public record LeaseSubscription
{
	/// <summary>
	/// Set by the first notification and never reset, so a subscription produces at most one break
	/// however many changes arrive.
	/// </summary>
	public ThreadSafeFlag WasNotified { get; } = new();
	public required Guid LeaseKey { get; init; }

	public required LeaseState LeaseState { get; init; }

	public required ulong ConnectionId { get; init; }

	public required SmbHeaderSupport.SmbHeader RequestHeader { get; set; }

	public required SmbFileHandle FileHandle { get; init; }
	public required IFileNodeIdentity ParentFileNodeIdentity { get; init; }
	public required IFileNodeIdentity RootFileNodeIdentity { get; init; }
	/// <summary>
	/// A handle with no node identity of its own falls back to the root identity, so the share root
	/// can still be matched by id or asset id.
	/// </summary>
	public IFileNodeIdentity FileNodeIdentity => FileHandle.FileNodeIdentity ?? RootFileNodeIdentity;
	public string FileNodeId => FileHandle.FileNodeId ?? RootFileNodeIdentity.FileNodeId;
	public string FileName => SmbPath.FileName(FileHandle.HandlePath);

	public bool MatchesNode(FileNode fileNode)
	{
		// Parent identities are compared by reference, so a node matches only when it carries the
		// very same identity instance and an equal file name.
		return ReferenceEquals(fileNode.ParentFileNodeIdentity, ParentFileNodeIdentity) &&
			fileNode.FileName == FileName;
	}
}

public record LeaseNotification
{
	public required LeaseSubscription Subscription { get; set; }
	public required LeaseBreakNotificationResponse Response { get; init; }
}

public class LeaseMonitor :
	ILeaseMonitor,
	ISmbClosedFileHandlesObserver,
	IMetadataPollingObserver,
	IMetadataReadCacheFileObserver
{
	private readonly SemaphoreSlim _writeSemaphore = new(1);
	private readonly ConcurrentSet<LeaseSubscription> _subscriptions = new();
	private readonly ISmbFileHandlesRepository _fileHandles;
	private readonly IFileMetadata _fileMetadata;
	public ILeaseObserver? Observer { get; private set; }

	public int SubscriptionCount => _subscriptions.Count;

	public LeaseMonitor(
		ISmbFileHandlesRepository fileHandles,
		IFileMetadata fileMetadata,
		IMetadataPolling metadataPolling,
		IMetadataReadCache metadataReadCache)
	{
		_fileHandles = fileHandles;
		_fileMetadata = fileMetadata;
		_fileHandles.RegisterObserver(this);
		metadataPolling.RegisterObserver(this);
		metadataReadCache.RegisterFileObserver(this);
	}

	public async Task SubscribeAsync(
		SmbCommandContext ctx,
		SmbHeaderSupport.SmbHeader requestHeader,
		LeaseResponse response)
	{
		var fileHandle = _fileHandles.RequireSmbFileHandle(ctx.FileHandleId);
		// A second subscribe for the same handle id is ignored, keeping at most one subscription
		// per handle.
		var alreadySubscribed = _subscriptions.Any(it => it.FileHandle.Id == fileHandle.Id);
		if (alreadySubscribed)
		{
			return;
		}

		await AddNewSubscriptionAsync(ctx, fileHandle, requestHeader, response);
	}

	private async Task AddNewSubscriptionAsync(
		SmbCommandContext ctx,
		SmbFileHandle fileHandle,
		SmbHeaderSupport.SmbHeader requestHeader,
		LeaseResponse response)
	{
		// Held for the whole add so it cannot interleave with the removal in
		// OnFileHandleClosedAsync.
		using var _ = await _writeSemaphore.AcquireSlotAsync();
		var parentPath = SmbPath.ParentPath(fileHandle.HandlePath);
		// No subscription is created for a path without a parent, or when the parent node cannot
		// be found.
		if (parentPath == null)
		{
			return;
		}

		var fileNode = await _fileMetadata.TryGetFileNodeByPathAsync(parentPath);
		if (fileNode == null)
		{
			return;
		}
		var subscription = new LeaseSubscription
		{
			ConnectionId = ctx.ConnectionId,
			RequestHeader = requestHeader,
			LeaseKey = response.LeaseKey,
			LeaseState = response.LeaseState,
			FileHandle = fileHandle,
			RootFileNodeIdentity = _fileMetadata.GetRootFileNodeIdentity(),
			ParentFileNodeIdentity = fileNode.FileNodeIdentity
		};
		_subscriptions.Add(subscription);
	}

	public void RegisterObserver(ILeaseObserver observer)
	{
		Observer = observer;
	}

	public async Task OnFileHandleClosedAsync(SmbFileHandle handle)
	{
		using var _ = await _writeSemaphore.AcquireSlotAsync();
		// Removing only the first match is enough because SubscribeAsync allows one subscription
		// per handle.
		var maybeSubscription = _subscriptions.FirstOrDefault(it => it.FileHandle.Id == handle.Id);
		if (maybeSubscription != null)
		{
			_subscriptions.Remove(maybeSubscription);
		}
	}


	public void OnFileNodeChange(string fileNodeId)
	{
		_subscriptions
			.Where(it => it.FileNodeId == fileNodeId)
			.ForEach(NotifySubscription);
	}

	public void OnFileContentsUpdated(string assetId)
	{
		// Subscriptions whose identity has no asset id are skipped, so only asset-backed files
		// react to content updates.
		foreach (var sub in _subscriptions
			.Where(sub => sub.FileNodeIdentity.TryGetAssetId(out var subAssetId) && subAssetId == assetId))
		{
			NotifySubscription(sub);
		}
	}

	public Task NotifyRefreshAsync(
		HashSet<string> changedAssetIds,
		CancellationToken token = default)
	{
		foreach (var sub in _subscriptions)
		{
			if (sub.FileNodeIdentity.TryGetAssetId(out var subAssetId) &&
				changedAssetIds.Contains(subAssetId))
			{
				NotifySubscription(sub);
			}
		}
		// All work is synchronous, so an already completed task is returned.
		return Task.CompletedTask;
	}

	private void NotifySubscription(LeaseSubscription subscription)
	{
		// TrySet fails once the flag is set, which drops repeat triggers from any of the three
		// change sources.
		if (!subscription.WasNotified.TrySet())
		{
			return;
		}

		var notification = new LeaseNotification
		{
			Subscription = subscription,
			Response = new LeaseBreakNotificationResponse
			{
				LeaseKey = subscription.LeaseKey,
				CurrentLeaseState = subscription.LeaseState,
				NewLeaseState = LeaseState.SMB2_LEASE_NONE
			}
		};
		Observer?.OnNotification(notification);
	}
}
