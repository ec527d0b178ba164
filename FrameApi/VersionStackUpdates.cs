/*
 * Combines source and original asset updates into FrameAsset values, turning the source side into
 * a list and the original side into a single asset.
 */
using System;
using System.Collections.Generic;

namespace FrameApi;

public record VersionStackUpdates
{
    public required IReadOnlyList<FrameAsset> SourceAssets { get; init; }
    public required FrameAsset OriginalAsset { get; init; }

    public static VersionStackUpdates From(SourceAssetUpdates sourceAssetUpdates, OriginalAssetUpdates originalAssetUpdates)
    {
        // A response with neither field set is rejected with an exception.
        if (sourceAssetUpdates.UpdatedAsset == null && sourceAssetUpdates.UpdatedVersionStack == null)
        {
            throw new Exception("Malformed response received. Response had neither UpdatedAsset nor UpdatedVersionStack");
        }
        // A version stack takes priority even when UpdatedAsset is also set, and an empty stack
        // gives an empty list. Without a stack, the single updated asset becomes a one-element
        // list.
        var sourceAssets = sourceAssetUpdates.UpdatedVersionStack?.Select(a => a.ToFrameAsset())?.ToList() ??
                           [sourceAssetUpdates.UpdatedAsset!.ToFrameAsset()];

        // OriginalAsset comes out null when originalAssetUpdates is null.
        return new VersionStackUpdates
        {
            SourceAssets = sourceAssets,
            OriginalAsset = originalAssetUpdates?.UpdatedAsset.ToFrameAsset()
        };
    }
}
