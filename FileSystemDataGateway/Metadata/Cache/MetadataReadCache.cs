using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Concurrency;
using DateTimeSupport;
using FrameApi;
using Microsoft.Extensions.Logging;
using Prelude;

namespace FileSystemDataGateway.Metadata.Cache;

/// <summary>
/// Combines the folder children, asset, version stack and edge caches. Synchronized members lock on
/// this instance, and observers notified from them run under that lock.
/// </summary>
public class MetadataReadCache : IMetadataReadCache
{
  private IFolderChildrenCache _folderChildrenCache;
  private AssetCache _assetCache;
  private VersionStackCache _versionStackCache;
  private EdgeCache _edgeCache;
  private ITimeSource _timeSource;
  private IAssetVersionStackRetriever _assetVersionStackRetriever;
  private ILogger<MetadataReadCache> _logger;
  private readonly ConcurrentSet<IMetadataReadCacheFolderObserver> _folderObservers;
  private readonly ConcurrentSet<IMetadataReadCacheFileObserver> _fileObservers;

  public MetadataReadCache(IFolderChildrenCache folderChildrenCache, AssetCache assetCache,
    VersionStackCache versionStackCache, EdgeCache edgeCache, ITimeSource timeSource,
    IAssetVersionStackRetriever assetVersionStackRetriever, ILogger<MetadataReadCache> logger)
  {
    _folderChildrenCache = folderChildrenCache;
    _assetCache = assetCache;
    _versionStackCache = versionStackCache;
    _edgeCache = edgeCache;
    _timeSource = timeSource;
    _assetVersionStackRetriever = assetVersionStackRetriever;
    _logger = logger;
    _folderObservers = new ConcurrentSet<IMetadataReadCacheFolderObserver>();
    _fileObservers = new ConcurrentSet<IMetadataReadCacheFileObserver>();
  }

  public int FolderChildrenCount => _folderChildrenCache.Count;
  public int AssetCount => _assetCache.Count;
  public int VersionStackCount => _versionStackCache.Count;
  public int EdgeCacheCount => _edgeCache.Count;

  public void RegisterFolderObserver(IMetadataReadCacheFolderObserver folderObserver)
  {
    _folderObservers.Add(folderObserver);
  }

  public void RegisterFileObserver(IMetadataReadCacheFileObserver fileObserver)
  {
    _fileObservers.Add(fileObserver);
  }

  /// <summary>
  /// This call is expected to be invoked for all local metadata mutations that result in an as_of
  /// that is greater than that in the cache. The caller is assumed to have processed the known
  /// mutation at the cached as_of, and first calling the remote API to get a streaming changelog
  /// response. This response is used to avoid some requests that would have been made when
  /// determining the head of a version stack, for example.
  /// </summary>
  [MethodImpl(MethodImplOptions.Synchronized)]
  public void UpdateFromLocal(FrameAsset asset)
  {
    UpdateAndReturnExisting(asset, notifyObservers: false);
  }

  /// <summary>
  /// Only an id the asset cache did not hold before fires a file notification.
  /// </summary>
  private (FrameAsset? Existing, FrameAsset Value) UpdateAndReturnExisting(FrameAsset asset, bool notifyObservers)
  {
    var (existing, value) = _assetCache.Put(asset);
    if (notifyObservers && existing == null)
    {
      NotifyFileObservers(asset.Id);
    }

    return (existing, value);
  }

  [MethodImpl(MethodImplOptions.Synchronized)]
  public void PutVersionStackFromLocal(IReadOnlyList<FrameAsset> assets)
  {
    // The copy lets PutVersionStack overwrite elements without touching the caller's list.
    PutVersionStack(assets?.ToList(), shouldBumpLastModifiedAt: true, notifyObservers: false);
  }

  [MethodImpl(MethodImplOptions.Synchronized)]
  public void RecordNewDirectory(FrameAsset asset)
  {
    // Registering the new directory as a parent with no children lets later Puts list its children
    // and makes TryGetChildren return an empty listing for it.
    PutVersionStackFromLocal([asset]);
    _folderChildrenCache.InitializeChildren(asset.Id);
  }

  [MethodImpl(MethodImplOptions.Synchronized)]
  private void PutVersionStack(List<FrameAsset>? assets, bool shouldBumpLastModifiedAt, bool notifyObservers)
  {
    if (assets == null || assets.Count == 0)
    {
      return;
    }

    var parents = new HashSet<string>();
    var isLatestUploaded = false;
    for (var i = 0; i < assets.Count; i++)
    {
      var asset = assets[i];
      var (existing, stored) = UpdateAndReturnExisting(asset, notifyObservers);
      if (existing?.ParentFolderId != null)
      {
        parents.Add(existing.ParentFolderId);
      }

      // Set when the head has just finished uploading: it was new or was previously uploading.
      // Only then are the older versions notified.
      if (i == 0 && !asset.IsUploading() && (existing == null || existing.IsUploading()))
      {
        isLatestUploaded = true;
      }

      // Assign here to avoid carrying around the old assets reference for memory.
      assets[i] = stored;
    }

    if (notifyObservers && isLatestUploaded)
    {
      NotifyAllNonHeadAssets(assets);
    }

    _versionStackCache.Put(assets.Select(it => it.Id).ToList());

    var headAsset = assets[0];
    // Throws for a head without a parent, after the asset and stack caches were already updated.
    ArgumentNullException.ThrowIfNull(headAsset.ParentFolderId);
    // Must run before _edgeCache.Put, which would replace the edge this check inspects.
    var didFolderContentsChange = DidFolderContentsChange(headAsset.ParentFolderId, headAsset.Name);
    _folderChildrenCache.Put(headAsset.ParentFolderId, headAsset.Id);
    _edgeCache.Put(headAsset.ParentFolderId, headAsset.Name, headAsset.Id);

    // Remove non-head children from folder children cache
    for (var i = 1; i < assets.Count; i++)
    {
      var nonHeadAsset = assets[i];
      if (nonHeadAsset.ParentFolderId != null)
      {
        // Only the head is a folder child; older versions leave the listing and the edge cache.
        _folderChildrenCache.RemoveChild(nonHeadAsset.ParentFolderId, nonHeadAsset.Id);
        _edgeCache.Remove(nonHeadAsset.Id);
      }
    }

    // Folders to touch: each folder asset itself, each current parent, and any previous parent, so
    // moving an asset also refreshes the folder it left.
    var parentIds = assets
      .SelectMany(it =>
      {
        var ret = new List<string?>();
        if (it.IsFolder)
        {
          ret.Add(it.Id);
        }

        if (it.ParentFolderId != null)
        {
          ret.Add(it.ParentFolderId);
        }

        return ret;
      })
      .Concat(parents)
      .Distinct()
      .ToList();
    if (shouldBumpLastModifiedAt && didFolderContentsChange)
    {
      foreach (var parentId in parentIds)
      {
        _assetCache.BumpLastModifiedAt(parentId);
      }
    }

    if (notifyObservers)
    {
      foreach (var parentId in parentIds)
      {
        NotifyFolderObservers(parentId);
      }
    }
  }

  private void NotifyAllNonHeadAssets(List<FrameAsset> assets)
  {
    assets.Skip(1).ForEach(it => NotifyFileObservers(it.Id));
  }

  /// <summary>
  /// True when no edge exists for this name, or the newest cached asset under it by UpdatedAt is
  /// deleted, i.e. the name is new or reappears. TryPeek keeps this check from extending the edge's
  /// lifetime.
  /// </summary>
  private bool DidFolderContentsChange(string parentFolderId, string name)
  {
    if (!_edgeCache.TryPeek(parentFolderId, name, out var existingAssets))
    {
      return true;
    }

    var tombstone = existingAssets
      .TrySelect(it =>
      {
        _assetCache.TryPeek(it, out var a);
        return a;
      })
      .MaxBy(it => it.UpdatedAt);
    return tombstone is { IsDeleted: true };
  }

  private void NotifyFolderObservers(string? assetId)
  {
    if (assetId == null)
    {
      return;
    }

    foreach (var folderObserver in _folderObservers)
    {
      folderObserver.OnFolderContentsUpdated(assetId);
    }
  }

  private void NotifyFileObservers(string assetId)
  {
    foreach (var fileObserver in _fileObservers)
    {
      fileObserver.OnFileContentsUpdated(assetId);
    }
  }

  /// <summary>
  /// A single child without a cached stack makes the whole listing a miss. Children whose head is
  /// deleted are left out.
  /// </summary>
  [MethodImpl(MethodImplOptions.Synchronized)]
  public bool TryGetChildren(string parentAssetId,
    [NotNullWhen(true)] out IReadOnlyList<IReadOnlyList<FrameAsset>>? children)
  {
    if (!_folderChildrenCache.TryGetChildren(parentAssetId, out var childAssetIds))
    {
      children = null;
      return false;
    }

    var childStacks = new List<IReadOnlyList<FrameAsset>>();
    foreach (var childAssetId in childAssetIds)
    {
      if (!TryGetVersionStack(childAssetId, out var stack))
      {
        children = null;
        return false;
      }

      if (!stack[0].IsDeleted)
      {
        childStacks.Add(stack);
      }
    }

    children = childStacks;

    return true;
  }

  /// <summary>
  /// A miss if any id under the edge is absent from the asset cache; deleted assets are filtered
  /// out, so true may come with an empty list.
  /// </summary>
  [MethodImpl(MethodImplOptions.Synchronized)]
  public bool TryGetEdges(string parentAssetId, string name,
    [NotNullWhen(true)] out IReadOnlyList<FrameAsset>? edges)
  {
    if (!_edgeCache.TryGet(parentAssetId, name, out var assetIds))
    {
      edges = null;
      return false;
    }

    var assets = new List<FrameAsset>();
    foreach (var assetId in assetIds)
    {
      if (!_assetCache.TryGet(assetId, out var asset))
      {
        edges = null;
        return false;
      }

      if (!asset.IsDeleted)
      {
        assets.Add(asset);
      }
    }

    edges = assets;

    return true;
  }

  [MethodImpl(MethodImplOptions.Synchronized)]
  public bool TryGetVersionStack(string assetId,
    [NotNullWhen(true)] out IReadOnlyList<FrameAsset>? versionStack)
  {
    if (!_versionStackCache.TryGetVersionStack(assetId, out var assetIds))
    {
      versionStack = null;
      return false;
    }

    var assets = new List<FrameAsset>();
    foreach (var id in assetIds.AssetIds)
    {
      if (!_assetCache.TryGet(id, out var asset))
      {
        versionStack = null;
        return false;
      }

      assets.Add(asset);
    }

    // Reading a stack counts as using its parent folder's listing, which keeps that listing from
    // expiring.
    _folderChildrenCache.BumpLastAccessedAt(assets[0].ParentFolderId);

    versionStack = assets;

    return true;
  }

  [MethodImpl(MethodImplOptions.Synchronized)]
  public void ExpireOlderThan(TimeSpan maxAge)
  {
    var oldestAllowed = _timeSource.UtcNow() - maxAge;
    _assetCache.Expire(oldestAllowed);
    _versionStackCache.Expire(oldestAllowed);
    _folderChildrenCache.Expire(oldestAllowed);
    // Folder listings expire before this set is taken, so an edge outlives its age only while its
    // parent's listing is still cached.
    var recentlyAccessedAssetIds = _folderChildrenCache
      .GetRecentlyAccessedParentAssetIds(limits: null)
      .ToHashSet();
    _edgeCache.Expire(oldestAllowed, recentlyAccessedAssetIds);
  }

  public async Task<HashSet<string>> RefreshForPollingAsync(
    (DateTimeOffset LastAccessedAfter, int Count)? limits, CancellationToken token)
  {
    _logger.LogInformation("Starting RefreshForPollingAsync");
    var changedAssetIds = new HashSet<string>();
    foreach (var parentAssetId in _folderChildrenCache.GetRecentlyAccessedParentAssetIds(limits))
    {
      changedAssetIds.UnionWith(await RefreshFolderAsync(parentAssetId, token));
    }

    _logger.LogInformation("Finished RefreshForPollingAsync");

    return changedAssetIds;
  }

  public async Task RefreshForStreamingAsync(List<string> assetIds, CancellationToken token)
  {
    var assets = await _assetVersionStackRetriever.BatchGetAssetsAsync(assetIds, token);
    foreach (var assetWithId in assets)
    {
      // A null asset is taken as a hard delete. The parent comes from the cached stack and is null
      // when that stack is not cached.
      if (assetWithId.FrameAsset == null)
      {
        TryGetVersionStack(assetWithId.Id, out var stack);
        var parentId = stack?[0].ParentFolderId;
        HardDeleteSelfAndDescendants(assetWithId.Id, parentId);
      }
      else
      {
        await ProcessRefreshedAssetAsync(assetWithId.Id, assetWithId.FrameAsset, token);
      }
    }
  }

  private async Task ProcessRefreshedAssetAsync(string assetId, FrameAsset asset, CancellationToken token)
  {
    // An asset with no parent is a root, so only its folder observers are told.
    if (asset.ParentFolderId == null)
    {
      NotifyFolderObservers(asset.Id);
    }
    else if (asset.IsDeleted)
    {
      RecordSoftDeletedAsset(asset);
      if (asset.IsFolder)
      {
        SoftDeleteSelfAndDescendants(asset.Id, asset.ParentFolderId);
      }
      else
      {
        _assetCache.BumpLastModifiedAt(asset.ParentFolderId);
        NotifyFolderObservers(asset.ParentFolderId);
        NotifyFileObservers(asset.Id);
      }
    }
    else if (asset.IsFolder || asset.IsFile)
    {
      PutVersionStack([asset], shouldBumpLastModifiedAt: true, notifyObservers: true);
    }
    else
    {
      // Neither folder nor file: fetch the whole stack. A failed fetch gives null, which
      // PutVersionStack ignores.
      var stack = await _assetVersionStackRetriever.TryGetVersionStackAsync(assetId, token);
      PutVersionStack(stack?.ToList(), shouldBumpLastModifiedAt: true, notifyObservers: true);
      if (stack != null)
      {
        var head = stack[0];
        // If the refreshed id is an older version, it must not stay listed as a child.
        if (assetId != head.Id && head.ParentFolderId != null)
        {
          _folderChildrenCache.RemoveChild(head.ParentFolderId, assetId);
          _edgeCache.Remove(assetId);
        }
      }
    }
  }

  public void RecordSoftDeletedAsset(FrameAsset deletedAsset)
  {
    // Covers user calls to remote delete.
    if (deletedAsset.ParentFolderId == null)
    {
      return;
    }

    _versionStackCache.RecordSoftDeletedStack(deletedAsset.Id);
    _assetCache.Put(deletedAsset);
  }

  public void RecordSoftDeletedAssetById(string assetId)
  {
    // Covers user calls to local delete.
    _versionStackCache.RecordSoftDeletedStack(assetId);

    // No need to mark original as deleted, as it will be in the version stack and the cache entry
    // will point to the same instance.
    _assetCache.RecordSoftDeleted(assetId);
  }

  public async Task<HashSet<string>> RefreshFolderAsync(string parentAssetId, CancellationToken token)
  {
    // Captured before the request, so children put locally while it runs survive the cleanup in
    // UpdateFolderFromRemote.
    var requestTime = _timeSource.UtcNow();
    try
    {
      var parentResponse = await _assetVersionStackRetriever.GetChildrenAsync(parentAssetId, token);
      return UpdateFolderFromRemote(parentAssetId, parentResponse, requestTime);
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "Failed to refresh cache for parentAssetId {}", parentAssetId);
      // With the listing gone, the next TryGetChildren for this folder misses instead of returning
      // the old listing.
      _folderChildrenCache.RemoveParent(parentAssetId);
      _edgeCache.RemoveParent(parentAssetId);
      return [];
    }
  }

  /// <summary>
  /// Descendants are handled children first, ending with assetId itself; each loses its assets,
  /// listing, edges and stack before the parent is updated.
  /// </summary>
  [MethodImpl(MethodImplOptions.Synchronized)]
  public void HardDeleteSelfAndDescendants(string assetId, string? parentAssetId)
  {
    var descendants = new List<string>();
    FindOrderedDescendants(assetId, descendants);
    foreach (var descendant in descendants)
    {
      if (_versionStackCache.TryGetVersionStack(descendant, out var assetIds))
      {
        foreach (var id in assetIds.AssetIds)
        {
          _assetCache.Remove(id);
        }
      }

      // It's not the responsibility of cache entities to bump their parent's last accessed.
      _folderChildrenCache.RemoveParent(descendant);
      _edgeCache.RemoveParent(descendant);
      _versionStackCache.RemoveEntireStack(descendant);

      NotifyFileObservers(descendant);
      NotifyFolderObservers(descendant);
    }

    if (parentAssetId != null)
    {
      _folderChildrenCache.RemoveChild(parentAssetId, assetId);
      _edgeCache.Remove(assetId);
      _assetCache.BumpLastModifiedAt(parentAssetId);
      NotifyFolderObservers(parentAssetId);
    }
  }

  private void SoftDeleteSelfAndDescendants(string assetId, string? parentAssetId)
  {
    var descendants = new List<string>();
    FindOrderedDescendants(assetId, descendants);

    foreach (var descendant in descendants)
    {
      _assetCache.RecordSoftDeleted(descendant);
      _versionStackCache.RecordSoftDeletedStack(descendant);

      // Not sure that this really needs to be part of SoftDelete... but kind of inclined to leave
      // all the details about notifications within this class rather than at the call site.
      NotifyFileObservers(descendant);
      NotifyFolderObservers(descendant);
    }

    if (parentAssetId != null)
    {
      _assetCache.BumpLastModifiedAt(parentAssetId);
      NotifyFolderObservers(parentAssetId);
    }
  }

  [MethodImpl(MethodImplOptions.Synchronized)]
  public void BumpLastModifiedAtFromLocal(string assetId)
  {
    _assetCache.BumpLastModifiedAt(assetId);
  }

  [MethodImpl(MethodImplOptions.Synchronized)]
  public void RemoveEdge(string parentAssetId, string assetId)
  {
    _folderChildrenCache.RemoveChild(parentAssetId, assetId);
    _edgeCache.Remove(assetId);
  }

  /// <summary>
  /// Update asset in the cache whose single or is not in the cache childrenFromRemote list.
  /// Remove assets in childrenFromRemote that are deleted, folders which have any updates (not
  /// deletes) and are already in the cache. Notify folder observers of changes.
  ///
  /// The remote folder endpoint includes deleted assets. It is complicated to implement checks
  /// necessary to determine whether deleted assets in childrenFromRemote differ from those in the
  /// cache, and deleting and repopulating immutable assets from the cache is cheap, so just update
  /// deleted assets. Note that deleting an asset in the version stack could result in different
  /// children if the asset with the latest updatedAt in the version stack is deleted, however,
  /// because we always get a complete version stack with GetChildrenAsync, just overwriting
  /// should result in eventual consistency. Non-deleted assets in the remote folder response
  /// should have the same or later updatedAt than their delete equivalent in the version stack.
  /// </summary>
  [MethodImpl(MethodImplOptions.Synchronized)]
  private HashSet<string> UpdateFolderFromRemote(string folderAssetId,
    IReadOnlyList<IReadOnlyList<FrameAsset>> childrenFromRemote, DateTimeOffset requestTime)
  {
    // Avoid deleting children inserted after the request was made.
    var cachedChildren = _folderChildrenCache.DeleteChildrenInsertedBeforeRequest(folderAssetId, requestTime);
    // The folder may not be known yet; without this the Puts below would list no child under it.
    _folderChildrenCache.InitializeChildren(folderAssetId);

    var remoteHeadIds = childrenFromRemote
      .Where(stack => stack.Count > 0 && !stack[0].IsDeleted)
      .Select(stack => stack[0].Id)
      .ToHashSet();
    // Heads neither listed here nor in the asset cache; this must be computed before the Puts
    // below add them.
    var assetsWithUnknownParent = remoteHeadIds
      .Except(cachedChildren)
      .Where(remoteId => !_assetCache.TryPeek(remoteId, out _))
      .ToHashSet();
    // Dropped children lose their edge and stack; their assets stay in the asset cache.
    foreach (var cachedId in cachedChildren)
    {
      _edgeCache.Remove(cachedId);
      _versionStackCache.RemoveEntireStack(cachedId);
    }

    foreach (var stack in childrenFromRemote)
    {
      PutVersionStack(stack.ToList(), shouldBumpLastModifiedAt: false, notifyObservers: true);
    }

    // Example: cached children {a, b}, remote heads {b, c}, c not in the asset cache: returns {a,
    // c}.
    return cachedChildren
      .Except(remoteHeadIds)
      .Union(assetsWithUnknownParent)
      .ToHashSet();
  }

  /// <summary>
  /// Post-order walk through cached listings: folder A holding folder B holding file C gives [C, B,
  /// A]. Only ids cached as parents are descended into, and each visited listing gets its
  /// LastAccessedAt bumped.
  /// </summary>
  private void FindOrderedDescendants(string assetId, List<string> result)
  {
    if (_folderChildrenCache.TryGetChildren(assetId, out var folderChildren))
    {
      foreach (var child in folderChildren)
      {
        FindOrderedDescendants(child, result);
      }
    }

    result.Add(assetId);
  }

  public bool TryGetAsset(string assetId, [NotNullWhen(true)] out FrameAsset? asset)
  {
    return _assetCache.TryGet(assetId, out asset);
  }
}
