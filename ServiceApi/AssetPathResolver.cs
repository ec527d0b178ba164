/*
 * Turns an asset id into an absolute file path on the drive of an account and project, or returns
 * null when that drive or any node on the way is missing. It looks up the drive, maps the asset id
 * to a file node identity, and then walks parent links from that node up to the root. On the way
 * it collects each file name, and finally joins the names in root-first order under the volume's
 * mount point.
 */
using FileSystemDataGateway.Drives;
using FileSystemDataGateway.Metadata;
using Microsoft.Extensions.Logging;

namespace ServiceApi;

public class AssetPathResolver (
    IDriveRepository driveRepository,
    IFileNodeIdentityRepository fileNodeIdentityRepository,
    ILogger<AssetPathResolver> logger) : IAssetPathResolver {

    public async Task<string?> GetPathForAssetAsync (string accountId, string projectId, string assetId) {
        var drive = driveRepository.GetDrive(accountId, projectId);
        if (drive is null) {
            return null;
        }
        // Gets the identity for the asset id, adding one if none exists yet.
        var targetIdentity = fileNodeIdentityRepository.GetOrAddForAssetId(assetId);
        var fullPath = await ResolveFullPathAsync(targetIdentity, drive);
        return fullPath;
    }

    async Task<string?> ResolveFullPathAsync (
        IFileNodeIdentity targetIdentity,
        IDrive drive) {
        var segments = new List<string>();
        var pathIdentity = targetIdentity;
        while (true) {
            var fileNode = await drive.FileMetadata.TryGetFileNodeByIdentityAsync(pathIdentity);
            if (fileNode is null) {
                logger.LogWarning(
                    "Could not find file node for path identity [{pathIdentity}] to resolve path for target identity [{targetIdentity}].",
                    pathIdentity,
                    targetIdentity);
                // One missing ancestor makes the whole path unresolvable, so a partial path is
                // never returned.
                return null;
            }
            segments.Add(fileNode.FileName);
            // A node with no parent is the root, and its own name is still kept as the first
            // segment.
            if (fileNode.ParentFileNodeIdentity is null) {
                break;
            }
            pathIdentity = fileNode.ParentFileNodeIdentity;
        }
        // Names are collected leaf first: "c.txt", "b", "a" becomes "a", "b", "c.txt", giving
        // mountpoint/a/b/c.txt.
        segments.Reverse();
        var relativePath = Path.Combine(segments.ToArray());
        var fullPath = Path.Combine(drive.Volume.MountPoint, relativePath);
        return fullPath;
    }
}
