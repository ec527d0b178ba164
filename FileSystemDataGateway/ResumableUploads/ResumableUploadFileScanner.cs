/*
 * checks each top-level folder of the disk cache for this account and project's upload manifest,
 * upload intent and asset-id mapping files. It returns the manifest and intent paths found, plus
 * the names of the folders that hold a mapping file.
 */
using System.Collections.Concurrent;
using FileSystemDataGateway.Chunks.DiskCache;
using FileSystemDataGateway.Drives;

namespace FileSystemDataGateway.ResumableUploads;

internal sealed class ResumableUploadFileScanner
{
    private DriveConfig _driveConfig;
    private IL1CacheConfigProvider _cacheConfigProvider;

    /// <summary>
    /// caps how many folders are checked at once.
    /// </summary>
    private const int MaxConcurrentLookups = 8;

    public ResumableUploadFileScanner(DriveConfig driveConfig, IL1CacheConfigProvider cacheConfigProvider)
    {
        _driveConfig = driveConfig;
        _cacheConfigProvider = cacheConfigProvider;
    }

    // one pass over the per-file-node folders, bucketed by which journal file each one holds.
    public ResumableUploadFiles Scan()
    {
        var diskCacheLocation = _cacheConfigProvider.DiskCacheDataLocation;
        // a missing cache folder gives three empty collections rather than a directory error.
        if (!Directory.Exists(diskCacheLocation))
        {
            return new ResumableUploadFiles(Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>());
        }

        var manifestFileName = ResumableUploadManifestRepository.ManifestFileName(_driveConfig.AccountId, _driveConfig.ProjectId);
        var intentFileName = UploadIntentRepository.IntentFileName(_driveConfig.AccountId, _driveConfig.ProjectId);
        var mappingFileName = AssetIdMappingRepository.MappingFileName(_driveConfig.AccountId, _driveConfig.ProjectId);

        var manifestPaths = new ConcurrentBag<string>();
        var intentPaths = new ConcurrentBag<string>();
        var mappedFileNodeIds = new ConcurrentBag<string>();

        // the checks run in parallel and add to concurrent bags, so the order of the returned
        // paths is not fixed.
        Parallel.ForEach(
            Directory.EnumerateDirectories(diskCacheLocation),
            new ParallelOptions { MaxDegreeOfParallelism = MaxConcurrentLookups },
            fileNodeDirectory =>
            {
                AddIfExists(manifestPaths, Path.Join(fileNodeDirectory, manifestFileName));
                AddIfExists(intentPaths, Path.Join(fileNodeDirectory, intentFileName));
                if (File.Exists(Path.Join(fileNodeDirectory, mappingFileName)))
                {
                    // the folder's own name is taken as the file node id, because only folders
                    // with a mapping file are reported by id.
                    mappedFileNodeIds.Add(Path.GetFileName(fileNodeDirectory));
                }
            });

        return new ResumableUploadFiles([.. manifestPaths], [.. intentPaths], [.. mappedFileNodeIds]);
    }

    private static void AddIfExists(ConcurrentBag<string> paths, string path)
    {
        if (File.Exists(path))
        {
            paths.Add(path);
        }
    }
}
