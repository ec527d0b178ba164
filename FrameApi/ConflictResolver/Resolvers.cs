using FrameApi.Client;

namespace FrameApi.ConflictResolver;

/// <summary>
/// Where a request refused with a conflict (422) is to be re-issued.
/// </summary>
/// <param name="SourceAddress">The asset the request now addresses.</param>
/// <param name="DestAddress">For moves: the asset the source is to be stacked onto.</param>
/// <param name="MustMove">For moves: whether the move is re-issued in two steps via <paramref name="DestAddress"/>.</param>
public record RebaseResult(AssetAddress SourceAddress, AssetAddress? DestAddress = null, bool MustMove = false)
{
    /// <summary>The same address, pointed at the newest version (HEAD) of the stack.</summary>
    internal static AssetAddress OnHead(AssetAddress address, List<FrameAsset> targetVersionStack)
    {
        // An empty stack throws. All other address fields are kept and only AssetId moves to HEAD.
        var head = targetVersionStack.FirstOrDefault() ?? throw new BadResponseException("No versions returned");
        return address with { AssetId = head.Id };
    }
}

public class DeleteResolver
{
    public DeleteResolver(IVersionInfo versionInfo) { }

    /// <summary>
    /// Delete needs no destination, so only its source is moved onto HEAD.
    /// </summary>
    public RebaseResult RebaseOnHead(AssetAddress sourceAddress, List<FrameAsset> targetVersionStack) =>
        new(RebaseResult.OnHead(sourceAddress, targetVersionStack));
}

public class RenameResolver
{
    public RenameResolver(IVersionInfo versionInfo) { }

    /// <summary>
    /// Rename needs no destination, so only its source is moved onto HEAD.
    /// </summary>
    public RebaseResult RebaseOnHead(AssetAddress sourceAddress, List<FrameAsset> targetVersionStack) =>
        new(RebaseResult.OnHead(sourceAddress, targetVersionStack));
}

public class MoveResolver
{
    public MoveResolver(IVersionInfo versionInfo) { }

    /// <summary>
    /// The move starts again from the HEAD of the source's stack. When it replaces an asset at the destination,
    /// it is re-issued in two steps (HEAD onto that asset, then the result into the destination folder as a
    /// version of it); a plain move has nothing to rebase onto, so its conflict stands.
    /// </summary>
    public RebaseResult RebaseOnHead(AssetAddress assetAddress, string destParentId, string originalDestAssetId,
        List<FrameAsset> targetVersionStack, string? versionNameSuffix)
    {
        var source = RebaseResult.OnHead(assetAddress, targetVersionStack);
        // RootVersionAssetId marks a move that replaces nothing. Only the source is rebased and
        // MustMove stays false.
        if (originalDestAssetId == FrameAsset.RootVersionAssetId) return new RebaseResult(source);

        // Account and project come from the source address. Parent and asset come from the
        // destination.
        var dest = assetAddress with { ParentId = destParentId, AssetId = originalDestAssetId };
        return new RebaseResult(source, dest, MustMove: true);
    }
}
