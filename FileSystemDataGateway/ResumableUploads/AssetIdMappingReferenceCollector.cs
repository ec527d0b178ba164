/*
 * Builds the set of file node ids that a resumable upload manifest or pending-operation manifest
 * points at. AssetIdMappingRepository unions these sets over all manifests, and any mapping whose
 * node id appears in the union survives cleanup. Optional ids are skipped when null, and hash sets
 * collapse repeats.
 */
using System.Collections.Generic;

namespace FileSystemDataGateway.ResumableUploads;

internal static class AssetIdMappingReferenceCollector
{
    /// <summary>
    /// Identifiers referenced by a resumable upload manifest: its own file node plus any
    /// parent/original file nodes it points at.
    /// </summary>
    public static IReadOnlySet<string> ReferencesForUploadManifest(ResumableUploadManifest manifest)
    {
        // The manifest's own node id is always included; if a parent or original id equals it, the
        // set still holds one entry.
        var references = new HashSet<string> { manifest.FileNodeId };
        references.AddIfNotNull(manifest.ParentFileNodeId);
        references.AddIfNotNull(manifest.OriginalFileNodeId);
        return references;
    }

    /// <summary>
    /// Identifiers referenced by a pending operation manifest, which keep the matching
    /// asset-id mappings from being removed.
    /// </summary>
    public static IReadOnlySet<string> ReferencesForOp(IResumablePendingOpManifest op)
    {
        var references = new HashSet<string>();

        // A manifest type matched by no case yields an empty set, so it protects no mapping from
        // removal.
        switch (op)
        {
            // Matches ReferencesForUploadManifest, so an upload counts the same whether it arrives
            // as an upload manifest or as a pending op.
            case ResumableUploadManifest m:
                references.Add(m.FileNodeId);
                references.AddIfNotNull(m.ParentFileNodeId);
                references.AddIfNotNull(m.OriginalFileNodeId);
                break;
            // A rename references both parents and the original node, so mappings for either side
            // of the move are kept while it is pending.
            case ResumableRenameOpManifest m:
                references.Add(m.FileNodeId);
                references.AddIfNotNull(m.SourceParentFileNodeId);
                references.AddIfNotNull(m.DestinationParentFileNodeId);
                references.AddIfNotNull(m.OriginalFileNodeId);
                break;
            case ResumableDeleteOpManifest m:
                references.Add(m.FileNodeId);
                references.AddIfNotNull(m.ParentFileNodeId);
                break;
            case ResumableCreateDirectoryOpManifest m:
                references.Add(m.FileNodeId);
                references.AddIfNotNull(m.ParentFileNodeId);
                break;
            case ResumableCreateSymlinkOpManifest m:
                references.Add(m.FileNodeId);
                references.AddIfNotNull(m.ParentFileNodeId);
                break;
            // Setting a timestamp touches only the node itself, so no parent is kept for it.
            case ResumableSetLastModifiedAtOpManifest m:
                references.Add(m.FileNodeId);
                break;
        }

        return references;
    }
}
