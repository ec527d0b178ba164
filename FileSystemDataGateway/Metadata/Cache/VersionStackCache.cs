using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using DateTimeSupport;

namespace FileSystemDataGateway.Metadata.Cache;

/// <summary>
/// Unlike FolderChildrenCache and AssetCache, this cache does not represent the complete set of
/// version stacks in the system. The user's archive could contain two version stacks, for example,
/// and the cache could contain only a size-one portion of one of them.
///
/// This invariant exists for two reasons. First, it simplifies cache invalidation. Because version
/// stacks include the head, if we add an asset to a version stack we only need to update the single
/// head version stack cache key. Because they are versioned, folder children and assets do not
/// refer to older instances of themselves, so invalidation is independent for the complete set of
/// folder entries in any given folder and for individual assets. Secondly, it reduces memory
/// consumption for users with a deep version history, which are expected to be more rare.
///
/// A version stack might be partially contained in our cache as a result of remote API calls. The
/// remote versions endpoint supports pagination. We only make such calls if a remote folder call
/// includes an instance of the version stack at the latest updatedAt, and we do not have the head
/// asset in the version stack. In this case, we may only fill the version stack cache to a single
/// asset large.
/// </summary>
public class VersionStackCache
{
  private ITimeSource _timeSource;
  private readonly Dictionary<string, CacheEntry<VersionStack>> _versionStackByAssetId;

  public VersionStackCache(ITimeSource timeSource)
  {
    _timeSource = timeSource;
    _versionStackByAssetId = new Dictionary<string, CacheEntry<VersionStack>>();
  }

  public int Count => _versionStackByAssetId.Count;

  [MethodImpl(MethodImplOptions.Synchronized)]
  public bool TryGetVersionStack(string assetId, [NotNullWhen(true)] out VersionStack? versionStack)
  {
    if (!_versionStackByAssetId.TryGetValue(assetId, out var entry))
    {
      versionStack = null;
      return false;
    }

    entry.LastAccessedAt = _timeSource.UtcNow();
    versionStack = entry.Value;
    return true;
  }

  /// <summary>
  /// This method is not responsible for validating that the provided stack was correct at the time
  /// at which it is cached, or that the current state of the FS is consistent with it. That is
  /// something that can be done by the caller with relative easy. The caller might also try to
  /// compare local and remote timestamps, but that is not required here.
  /// </summary>
  [MethodImpl(MethodImplOptions.Synchronized)]
  public void Put(IReadOnlyList<string> stack)
  {
    // Used to filter the old stack below; duplicate ids in the input collapse here.
    var assetIdSet = new HashSet<string>(stack);
    VersionStack? oldStack = null;
    // Only the first cached member found supplies the old stack, since every id of a stored stack
    // maps to the same VersionStack.
    foreach (var assetId in stack)
    {
      if (_versionStackByAssetId.TryGetValue(assetId, out var entry))
      {
        oldStack = entry.Value;
        break;
      }
    }

    if (oldStack != null)
    {
      // Old members missing from the new stack keep their order and become a stack of their own.
      // For example, old [A, B, C] and new [A, B] leave C cached as [C].
      var newAssets = oldStack.AssetIds.Where(id => !assetIdSet.Contains(id)).ToList();
      if (newAssets.Count > 0)
      {
        var newStack = new VersionStack
        {
          // No list defensive copy needed because not passed to the outside.
          AssetIds = newAssets,
        };
        foreach (var id in newAssets)
        {
          _versionStackByAssetId.UpdateOrNew(id, newStack, _timeSource);
        }
      }
    }

    // Written after the split so that ids in both stacks end up pointing at the new stack. An
    // empty input caches nothing.
    var versionStack = new VersionStack
    {
      AssetIds = stack
    };
    foreach (var assetId in stack)
    {
      _versionStackByAssetId.UpdateOrNew(assetId, versionStack, _timeSource);
    }
  }

  [MethodImpl(MethodImplOptions.Synchronized)]
  public void Expire(DateTimeOffset oldestAllowed)
  {
    _versionStackByAssetId.ExpireEntries(oldestAllowed);
  }

  [MethodImpl(MethodImplOptions.Synchronized)]
  public void RecordSoftDeletedStack(string assetId)
  {
    // The nested synchronized calls re-enter the lock this thread already holds. Afterwards the
    // asset is cached as a size-one stack.
    RemoveEntireStack(assetId);
    Put([assetId]);
  }

  /// <summary>
  /// Anticipates the mutation resulting from an edge or recursive delete entirely locally. Cache
  /// the mutation in the expectation that the API will confirm it in the near future. This method
  /// means that the remote API will be called one less time, to get this asset as the head of a
  /// stack. If the API returns an error, the cache entries will eventually expire.
  /// </summary>
  [MethodImpl(MethodImplOptions.Synchronized)]
  public void RemoveSingleAsset(string assetIdToRemove)
  {
    if (!_versionStackByAssetId.TryGetValue(assetIdToRemove, out var entry))
    {
      return;
    }

    // The entry was read before removal, so its list can still be used to rebuild the stack.
    RemoveEntireStack(assetIdToRemove);
    // Remaining ids keep their order, so removing B from [A, B, C] caches [A, C]. Removing the
    // only id leaves nothing cached.
    var stack = entry.Value.AssetIds.Where(id => id != assetIdToRemove).ToList();
    if (stack.Count == 0)
    {
      return;
    }

    Put(stack);
  }

  [MethodImpl(MethodImplOptions.Synchronized)]
  public void RemoveEntireStack(string assetIdToRemove)
  {
    if (!_versionStackByAssetId.TryGetValue(assetIdToRemove, out var entry))
    {
      return;
    }

    // Removes every member of the stack, not only the id that was looked up.
    foreach (var v in entry.Value.AssetIds)
    {
      _versionStackByAssetId.Remove(v);
    }
  }
}
