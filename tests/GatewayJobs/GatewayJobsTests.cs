/*
 * Runs each FileSystemDataGateway job end to end on a fresh drive built by DriveHarness.StartAsync
 * and disposed when the test returns, so tests share no state. Tests seed files in the harness's
 * Frame store, act through the file-system API (h.Fs) and resolved services, wait with
 * DriveHarness.EventuallyAsync for background work such as uploads, pending-operation persistence,
 * cache fills and remote-change refreshes, and then check the store, the caches and the journal
 * files. StartAsync takes optional container overrides and config changes, used here to shrink the
 * memory cache, shorten polling, break the websocket and shorten the pending-operations stop.
 * Helpers at the end count journal files and drive one remote change through the metadata cache.
 */
using System.Collections.Concurrent;
using System.Text;
using Autofac;
using FileSystemDataGateway;
using FileSystemDataGateway.Chunks;
using FileSystemDataGateway.Chunks.DiskCache;
using FileSystemDataGateway.Metadata;
using FileSystemDataGateway.Metadata.Cache;
using FileSystemDataGateway.Metadata.Synchronization;
using FileSystemDataGateway.PreCache;
using FileSystemDataGateway.ResumableUploads;
using ConfigurationSupport;
using FrameApi;
using Prelude;
using Xunit;

namespace Tests.GatewayJobs;

/// <summary>One test per FileSystemDataGateway job, each on its own drive over its own Frame stand-in (see <see cref="DriveHarness"/>).</summary>
public class GatewayJobsTests
{
    /// <summary>
    /// The default chunk size in bytes; sizes below are built from it so reads and writes cross
    /// chunk boundaries.
    /// </summary>
    private const int Chunk = 5 * 1024 * 1024;

    private static byte[] RandomBytes(int length)
    {
        var bytes = new byte[length];
        // Seeding Random with the length makes content repeatable: the same length always gives
        // the same bytes.
        new Random(length).NextBytes(bytes);
        return bytes;
    }

    [Fact]
    public async Task Browse_ListsAFolder_StatsAFile_AndFindsByName()
    {
        await using var h = await DriveHarness.StartAsync();
        var docs = h.Frame.Store.AddFolder(h.Frame.RootAssetId, "docs");
        h.Frame.Store.AddFolder(docs, "sub");
        h.Frame.Store.AddFile(docs, "a.txt", "hello"u8.ToArray());

        var root = await h.Fs.ListDirectoryChildrenAsync(h.Fs.GetRootFileNodeIdentity());
        Assert.Equal("docs", Assert.Single(root).FileName);
        var children = await h.Fs.ListDirectoryChildrenAsync(root[0].FileNodeIdentity);
        // Order() sorts the (name, isDirectory) tuples, so the comparison does not depend on
        // listing order.
        Assert.Equal([("a.txt", false), ("sub", true)], children.Select(c => (c.FileName, c.IsDirectory)).Order());

        var file = await h.NodeAsync("docs/a.txt");
        // Size 5 is the five bytes of "hello".
        Assert.Equal((5UL, false), (file.FileSize, file.IsDirectory));
        Assert.Equal(root[0].FileNodeIdentity, file.ParentFileNodeIdentity);
        var found = await h.Fs.FindInDirectoryAsync(root[0].FileNodeIdentity, "a.txt");
        Assert.Equal(file.FileNodeIdentity, found!.FileNodeIdentity);
        // A name missing from the folder yields null rather than an exception.
        Assert.Null(await h.Fs.FindInDirectoryAsync(root[0].FileNodeIdentity, "missing.txt"));
    }

    [Fact]
    public async Task Read_ByRange_FromFrame_ThenFromTheMemoryCache_ThenFromTheDiskCacheAfterEviction()
    {
        // A memory cache sized for the test, not a quarter of this machine's memory.
        await using var h = await DriveHarness.StartAsync(b => b.RegisterInstance(new ChunkMemoryCacheConfig { MemoryReadCacheMaxSizeInBytes = 100L * Chunk }));
        // Two full chunks plus 1000 bytes, so the file spans three chunks with a short last one.
        var content = RandomBytes(2 * Chunk + 1000);
        var id = h.Frame.Store.AddFile(h.Frame.RootAssetId, "big.bin", content);
        var node = await h.CacheableNodeAsync("big.bin");

        var (offset, length) = (Chunk - 100, Chunk + 200); // chunk 0's end, all of chunk 1, chunk 2's start
        // Only the store holds the bytes at this point, so this read fetches them from there.
        Assert.Equal(content[offset..(offset + length)], await h.ReadAsync("big.bin", (ulong)offset, length));
        var chunkKeys = Enumerable.Range(0, 3).Select(i => new ChunkKey(node.FileNodeIdentity, (ulong)i)).ToArray();
        var l1 = h.Global<IL1Cache>();
        // Chunks reach the disk cache in the background, so this polls until all three keys are on
        // disk.
        await DriveHarness.EventuallyAsync(() => chunkKeys.All(l1.ContainsReadCacheChunkKeyOnDisk), "the chunks on disk");

        File.Delete(h.Frame.Store.BlobPath(h.Frame.Store.ContentBlob(id)!)); // from here on only the caches hold the bytes
        var memory = (ChunkMemoryCache)h.Scope.Resolve<IChunkMemoryCache>();
        // The first read left all three chunks in the memory cache, which serves the next read
        // with the blob gone.
        Assert.All(chunkKeys, key => Assert.True(memory.ContainsChunk(key)));
        Assert.Equal(content[offset..(offset + length)], await h.ReadAsync("big.bin", (ulong)offset, length));

        // Emptying the memory cache leaves only the disk copies, so the read after it must come
        // from the disk cache.
        memory.Clear();
        Assert.Equal(0, memory.Count);
        Assert.Equal(content[offset..(offset + length)], await h.ReadAsync("big.bin", (ulong)offset, length));
        // Asking for 100 bytes ten bytes before the end returns just the last 10.
        Assert.Equal(content[^10..], await h.ReadAsync("big.bin", (ulong)content.Length - 10, 100)); // short read at EOF
    }

    [Fact]
    public async Task Write_CreateWriteTruncateClose_Uploads_AndOverwriteKeepsTheOldParts()
    {
        await using var h = await DriveHarness.StartAsync();
        var store = h.Frame.Store;

        var (result, node, handle) = await h.Fs.TryCreateFileAsync("new.bin");
        Assert.Equal(MetadataOperationResult.Success, result);
        // Chunk + 4000 bytes, written in two calls split exactly at the chunk boundary.
        var content = RandomBytes(Chunk + 4000);
        node = await h.WriteAsync(handle!, node!, content[..Chunk], 0);
        node = await h.WriteAsync(handle!, node, content[Chunk..], Chunk);
        // Truncating to Chunk + 1000 drops the last 3000 bytes before close, so the uploaded
        // content must be that prefix.
        var truncated = await h.Fs.TruncateAsync(handle!, node, Chunk + 1000);
        Assert.Equal(WriteStatus.Success, truncated.Status);
        await handle!.CloseAsync();

        var old = RandomBytes(2 * Chunk + 500);
        store.AddFile(h.Frame.RootAssetId, "old.bin", old);
        var existing = await h.NodeAsync("old.bin");
        // OpenFile on an existing node gives a handle for writing into its current content.
        var writer = h.Fs.OpenFile(existing.FileNodeIdentity, "old.bin");
        var patch = "patched"u8.ToArray();
        // The patch lands 10 bytes into chunk 1 of three, leaving chunks 0 and 2 as they were.
        await h.WriteAsync(writer, existing, patch, Chunk + 10);
        await writer.CloseAsync();
        // The same patch is applied to the local copy to get the content the store must end up
        // with.
        patch.CopyTo(old, Chunk + 10);
        await DriveHarness.EventuallyAsync(() => store.FindId("new.bin") is { } id && store.ReadContent(id)?.SequenceEqual(content[..(Chunk + 1000)]) == true,
            "the upload of new.bin");
        await DriveHarness.EventuallyAsync(() => store.FindId("old.bin") is { } id && store.ReadContent(id)?.SequenceEqual(old) == true,
            "the new version of old.bin");
    }

    [Fact]
    public async Task MetadataOps_Mkdir_Rename_Move_Delete_Mtime_Symlink_Xattrs_ReachFrame()
    {
        await using var h = await DriveHarness.StartAsync();
        var store = h.Frame.Store;
        store.AddFile(h.Frame.RootAssetId, "r.txt", "r"u8.ToArray());
        store.AddFile(h.Frame.RootAssetId, "gone.txt", "g"u8.ToArray());
        var frame = h.Global<IFrameApiClient>();
        // Reads an asset through the FrameApi client by its current path in the store, so checks
        // see what the server holds rather than the gateway's cache.
        Task<FrameAsset> AssetAsync(string path) => frame.GetAssetByIdAsync(h.Frame.AccountId, h.Frame.ProjectId, store.FindId(path)!);

        Assert.Equal(MetadataOperationResult.Success, (await h.Fs.TryCreateDirectoryAsync("dir")).Item1);
        Assert.Equal(MetadataOperationResult.Success, await h.Fs.RenameAsync("r.txt", "r2.txt"));
        // The second rename also moves the file into dir, so r.txt goes through two pending
        // operations.
        Assert.Equal(MetadataOperationResult.Success, await h.Fs.RenameAsync("r2.txt", "dir/r3.txt"));
        await h.Fs.DeleteAsync("gone.txt");
        Assert.Equal(MetadataOperationResult.Success, await h.Fs.TryCreateSymLinkAsync(new SymlinkSource { SourcePath = "dir/r3.txt", IsRootedAtVolume = false }, "link"));
        // Listings show the pending state at once.
        Assert.Equal(["dir", "link"], (await h.Fs.ListDirectoryChildrenAsync(h.Fs.GetRootFileNodeIdentity())).Select(n => n.FileName).Order());
        Assert.Equal("dir/r3.txt", (await h.NodeAsync("link")).SymlinkSource?.SourcePath);

        var pending = h.Scope.Resolve<IPendingOperations>();
        // Pending operations persist in the background; Count 0 means all have reached the store.
        await DriveHarness.EventuallyAsync(() => pending.Count == 0, "the operations to persist");
        // Both old names are gone from the store: r.txt was renamed away and gone.txt deleted.
        Assert.Equal((null, null), (store.FindId("r.txt"), store.FindId("gone.txt")));
        Assert.Equal("r"u8.ToArray(), store.ReadContent(store.FindId("dir/r3.txt")!));
        Assert.Equal("dir/r3.txt", (await AssetAsync("link")).SymlinkSource?.SourcePath);

        // A fixed UTC time, so equality with the asset's LastModifiedAt is exact.
        var modified = new DateTimeOffset(2020, 1, 2, 3, 4, 5, TimeSpan.Zero);
        var node = await h.NodeAsync("dir/r3.txt");
        var handle = h.Fs.OpenFile(node.FileNodeIdentity, "dir/r3.txt");
        // Item1 of the returned tuple is the operation result; the time is set through an open
        // handle that is closed right after.
        Assert.Equal(MetadataOperationResult.Success, (await h.Fs.SetModifiedTimeAsync(handle, modified)).Item1);
        await handle.CloseAsync();
        await DriveHarness.EventuallyAsync(() => AssetAsync("dir/r3.txt").Result.LastModifiedAt == modified, "the modified time in Frame");

        var xattrs = h.Scope.Resolve<IExtendedAttributesRepository>();
        await xattrs.SetXAttrAsync("dir/r3.txt", "user.tag", "ab"u8.ToArray());
        // Writing "cd" at offset 1 overwrites from the second byte, so "ab" becomes "acd", as
        // checked next.
        await xattrs.SetXAttrAsync("dir/r3.txt", "user.tag", "cd"u8.ToArray(), offset: 1);
        Assert.Equal("acd"u8.ToArray(), await xattrs.TryGetXAttrAsync("dir/r3.txt", "user.tag"));
        // io.frame.assetId is readable without being set and holds the asset's store id as UTF-8.
        Assert.Equal(Encoding.UTF8.GetBytes(store.FindId("dir/r3.txt")!), await xattrs.TryGetXAttrAsync("dir/r3.txt", "io.frame.assetId"));
        // ListXAttrAsync returns the names NUL-separated, so splitting on '\0' yields them.
        Assert.Contains("user.tag", Encoding.UTF8.GetString(await xattrs.ListXAttrAsync("dir/r3.txt")).Split('\0'));
        await xattrs.RemoveXAttrAsync("dir/r3.txt", "user.tag");
        Assert.Null(await xattrs.TryGetXAttrAsync("dir/r3.txt", "user.tag"));
    }

    [Fact]
    public async Task RemoteChange_PushedOverTheWebsocket_OrPolledWithoutIt_ReachesTheCacheAndItsObservers()
    {
        // The first drive is disposed before the second starts, so the two runs do not overlap.
        await using (var streamed = await DriveHarness.StartAsync())
        {
            // Waits for streaming to be active before changing the store, so the change is made
            // while the websocket is joined.
            await DriveHarness.EventuallyAsync(() => streamed.Scope.Resolve<IMetadataStreaming>().IsActive, "the websocket to join");
            await SeesRemoteChangeAsync(streamed);
        }

        // Websocket down: polling refreshes the cached folders on its interval (shortened here).
        await using var polled = await DriveHarness.StartAsync(
            b => b.Register(c => new AssetCacheLifecycleConfig(c.Resolve<DateTimeSupport.ITimeSource>())
            {
                StreamingDisabledMaxAge = TimeSpan.FromMinutes(1), StreamingDisabledRefreshInterval = TimeSpan.FromMilliseconds(200),
            }).As<IAssetCacheLifecycleConfig>().SingleInstance(),
            config => config with { FrameApiWebsocketUrl = "ws://127.0.0.1:1/mounted-storage-ws/websocket" });
        var polledIds = new ConcurrentQueue<string>();
        // Registered before the change, so the observer hears the refresh that carries the new id.
        polled.Scope.Resolve<IMetadataPolling>().RegisterObserver(new PollingObserver(polledIds));
        var newId = await SeesRemoteChangeAsync(polled);
        Assert.False(polled.Scope.Resolve<IMetadataStreaming>().IsActive);
        // Polling must report the new file's id to its observers among the changed asset ids.
        await DriveHarness.EventuallyAsync(() => polledIds.Contains(newId), "the polling observer to hear of the new file", 10);
    }

    [Fact]
    public async Task PreCache_AddedFolder_LandsOnDisk_ReachesComplete_AndIsRemoved()
    {
        await using var h = await DriveHarness.StartAsync();
        var docs = h.Frame.Store.AddFolder(h.Frame.RootAssetId, "docs");
        // a.bin needs two chunks (Chunk + 10 bytes) and b.bin, in a nested folder, one, so the
        // pre-cache must walk subfolders.
        h.Frame.Store.AddFile(docs, "a.bin", RandomBytes(Chunk + 10));
        h.Frame.Store.AddFile(h.Frame.Store.AddFolder(docs, "sub"), "b.bin", RandomBytes(300));
        var preCache = h.Global<IL1GlobalPreCacheOrchestrator>();
        var utilization = h.Global<IL1CacheUtilization>();

        // The path is volume-rooted with a leading slash, the same form the repository returns
        // below.
        Assert.True(await preCache.TryAddAsync("/docs"));
        double? percent = null;
        // percent is assigned through out inside the lambda, so the value seen is the one from the
        // last poll; complete must be true and the share exactly 1.
        await DriveHarness.EventuallyAsync(() => utilization.TryGetPreCachePercentOnDisk("/docs", out var complete, out percent)
            && complete == true && percent == 1, "the pre-cache to complete");
        var l1 = h.Global<IL1Cache>();
        var a = await h.NodeAsync("docs/a.bin");
        var b = await h.NodeAsync("docs/sub/b.bin");
        Assert.All([new ChunkKey(a.FileNodeIdentity, 0), new ChunkKey(a.FileNodeIdentity, 1), new ChunkKey(b.FileNodeIdentity, 0)],
            key => Assert.True(l1.ContainsReadCacheChunkKeyOnDisk(key)));
        // Usage counts file bytes, here Chunk + 10 + 300, the two file sizes together.
        Assert.Equal(Chunk + 10 + 300, utilization.CurrentPreCacheUsageBytes());
        Assert.Equal(["/docs"], await h.Global<IPreCacheEntryRepository>().TryGetAllAsync());

        // Removal drops the status, the saved entry and the usage together, as checked next.
        Assert.True(await preCache.TryRemoveAsync("/docs"));
        Assert.False(utilization.TryGetPreCachePercentOnDisk("/docs", out _, out _));
        Assert.Empty(await h.Global<IPreCacheEntryRepository>().TryGetAllAsync());
        Assert.Equal(0, utilization.CurrentPreCacheUsageBytes());
    }

    [Fact]
    public async Task DiskCache_SizeAndLocationChange_AndUsageFigures()
    {
        await using var h = await DriveHarness.StartAsync();
        var config = h.Global<IL1CacheConfigProvider>();
        var utilization = h.Global<IL1CacheUtilization>();
        var l1 = h.Global<IL1Cache>();
        h.Frame.Store.AddFile(h.Frame.RootAssetId, "a.bin", RandomBytes(3000));
        h.Frame.Store.AddFile(h.Frame.RootAssetId, "b.bin", RandomBytes(2000));

        var a = new ChunkKey((await h.CacheableNodeAsync("a.bin")).FileNodeIdentity, 0);
        await h.ReadAsync("a.bin", 0, 10);
        // Reading only 10 bytes caches the whole 3000-byte chunk, so usage reaches 3000.
        await DriveHarness.EventuallyAsync(() => utilization.CurrentOnDemandUsageBytes() == 3000, "a.bin in the on-demand usage");
        Assert.True(l1.ContainsReadCacheChunkKeyOnDisk(a));

        // The size is in gigabytes: 5 is refused as too small, 20 is accepted and written to the
        // config file.
        Assert.Equal(IL1CacheConfigProvider.TryUpdateSizeResult.FailureSizeTooSmall, config.TryUpdateSize(5));
        Assert.Equal(IL1CacheConfigProvider.TryUpdateSizeResult.Success, config.TryUpdateSize(20));
        Assert.True(config.TryGetOrCreateMaxDiskUsageBytes(out var max));
        Assert.Equal(ByteSize.FromGigaBytes(20), max);
        Assert.Contains(ByteSize.FromGigaBytes(20).ToString(), File.ReadAllText(config.ConfigFilePath));

        // A target of 0 bytes evicts every on-demand entry, so usage drops to 0 and the chunk
        // leaves disk.
        Assert.True(await l1.TryCleanUpEntriesAsync(usageTargetBytes: 0)); // eviction down to a target
        Assert.Equal(0, utilization.CurrentOnDemandUsageBytes());
        Assert.False(l1.ContainsReadCacheChunkKeyOnDisk(a));

        var moved = Path.Combine(h.Dir, "moved-cache");
        // A location inside one of the listed paths, here the mount folder, is refused as invalid.
        Assert.Equal(IL1CacheConfigProvider.TryUpdateLocationResult.FailureLocationInvalid, config.TryUpdateLocation(Path.Combine(h.Dir, "mnt", "x"), [Path.Combine(h.Dir, "mnt")]));
        Assert.Equal(IL1CacheConfigProvider.TryUpdateLocationResult.Success, config.TryUpdateLocation(moved, []));
        // On success both the provider and the app config report the new path.
        Assert.Equal((moved, moved), (config.DiskCacheLocation, h.AppConfig.TryGetConfigValueAsString(Settings.DiskCacheLocation)));
        var b = new ChunkKey((await h.CacheableNodeAsync("b.bin")).FileNodeIdentity, 0);
        await h.ReadAsync("b.bin", 0, 10);
        await DriveHarness.EventuallyAsync(() => utilization.CurrentOnDemandUsageBytes() == 2000, "b.bin in the on-demand usage");
        // Entries cached after the move are written under the new location.
        Assert.True(config.TryGetReadCacheEntryLocation(b, out var entry) && entry.StartsWith(moved) && File.Exists(entry));
    }

    [Fact]
    public async Task ResumableUpload_StoppedWhilePending_CompletesAfterTheNextMount_AndPendingOpsReplay()
    {
        // ShortPendingOpsShutdown keeps the stop from waiting long on operations that the pause
        // leaves unfinished.
        await using var h = await DriveHarness.StartAsync(ShortPendingOpsShutdown);
        ((PendingOperations)h.Scope.Resolve<IPendingOperations>()).PauseProcessingForTests(); // Frame sees nothing before the stop
        // The mkdir is queued but never processed before the restart.
        Assert.Equal(MetadataOperationResult.Success, (await h.Fs.TryCreateDirectoryAsync("dir")).Item1);
        var (_, node, handle) = await h.Fs.TryCreateFileAsync("up.bin");
        var content = RandomBytes(Chunk + 3000);
        await h.WriteAsync(handle!, node!, content, 0);
        await handle!.CloseAsync();
        // Closing the file leads to one resume manifest on disk, which the restart then relies on.
        await DriveHarness.EventuallyAsync(() => Journals(h, "resume_manifest_") == 1, "the resume manifest");
        Assert.Single(await h.Scope.Resolve<IResumablePendingOpRepository>().FindAllAsync(CancellationToken.None)); // the mkdir

        // The manifest and the saved pending operation must carry the upload and the mkdir across
        // the stop and start.
        await h.RestartAsync();
        await DriveHarness.EventuallyAsync(() => h.Frame.Store.FindId("up.bin") is { } id && h.Frame.Store.ReadContent(id)?.SequenceEqual(content) == true,
            "the resumed upload");
        Assert.NotNull(h.Frame.Store.FindId("dir"));
        // Both journal kinds are removed once the resumed work is done.
        await DriveHarness.EventuallyAsync(() => Journals(h, "resume_manifest_") + Journals(h, "upload_intent_") == 0, "the journals to go");
        Assert.Empty(await h.Scope.Resolve<IResumablePendingOpRepository>().FindAllAsync(CancellationToken.None));
        // The resumed work leaves no status errors behind.
        Assert.Empty(h.Drive.FileSystemStatusCheck.GetErrors());
    }

    [Fact]
    public async Task CancelUploads_DropsManifestsAndIntents_AndDeletesHalfCreatedAssets()
    {
        await using var h = await DriveHarness.StartAsync(ShortPendingOpsShutdown);
        var (_, half, halfHandle) = await h.Fs.TryCreateFileAsync("half.bin"); // created in Frame, upload not finished (still open)
        await h.WriteAsync(halfHandle!, half!, RandomBytes(100), 0);
        // Waits until half.bin exists in the store before pausing, so it has a remote asset while
        // its upload stays unfinished.
        await DriveHarness.EventuallyAsync(() => h.Frame.Store.FindId("half.bin") != null, "half.bin to be created in Frame");
        ((PendingOperations)h.Scope.Resolve<IPendingOperations>()).PauseProcessingForTests();
        var (_, node, handle) = await h.Fs.TryCreateFileAsync("queued.bin");
        await h.WriteAsync(handle!, node!, RandomBytes(100), 0);
        await handle!.CloseAsync();
        await DriveHarness.EventuallyAsync(() => Journals(h, "resume_manifest_") == 1, "the resume manifest");
        // Two upload intents, one per file, but only one manifest, for the closed queued.bin.
        Assert.Equal(2, Journals(h, "upload_intent_"));

        // ServiceApi's cancelUploads
        var drive = h.Drive;
        drive.FileSystemStatusCheck.SuppressErrors();
        // The steps run in order: cancel uploads while mounted, unmount, delete half-created
        // assets in the store, remove the pending-ops state file and the intents, then mount
        // again.
        await drive.CancelResumableUploadsAsync();
        await h.UnmountAsync();
        await drive.CleanUpStaleFrameAssetsAsync(CancellationToken.None);
        drive.FileSystemStatusCheck.DeletePendingOpsStateFile();
        await drive.UploadIntentRepository.DeleteAllIntentsAsync(CancellationToken.None);
        await h.MountAsync();

        // After remount no journals remain, half.bin is gone from the store, and the root lists
        // neither file.
        Assert.Equal((0, 0), (Journals(h, "resume_manifest_"), Journals(h, "upload_intent_")));
        Assert.Null(h.Frame.Store.FindId("half.bin"));
        Assert.Empty(await h.Fs.ListDirectoryChildrenAsync(h.Fs.GetRootFileNodeIdentity()));
        Assert.Empty(h.Drive.FileSystemStatusCheck.GetErrors());
    }

    /// <summary>Paused operations never finish: the stop waits 100 ms for them instead of 10 s.</summary>
    private static void ShortPendingOpsShutdown(ContainerBuilder b) => b.RegisterType<PendingOperations>().As<IPendingOperations>()
        .SingleInstance().WithParameter(new TypedParameter(typeof(TimeSpan?), TimeSpan.FromMilliseconds(100)));

    /// <summary>
    /// Counts files whose names start with prefix anywhere under the disk cache data folder,
    /// subfolders included.
    /// </summary>
    private static int Journals(DriveHarness h, string prefix) =>
        Directory.EnumerateFiles(h.Global<IL1CacheConfigProvider>().DiskCacheDataLocation, prefix + "*", SearchOption.AllDirectories).Count();

    /// <summary>
    /// Lists a new folder so the cache holds it, changes the store behind the gateway, waits for
    /// the cache to show both the new file and the rename, and returns the new file's id.
    /// </summary>
    private static async Task<string> SeesRemoteChangeAsync(DriveHarness h)
    {
        var docs = h.Frame.Store.AddFolder(h.Frame.RootAssetId, "docs");
        var old = h.Frame.Store.AddFile(docs, "old.txt", "o"u8.ToArray());
        var docsNode = await h.NodeAsync("docs");
        Assert.Equal(["old.txt"], (await h.Fs.ListDirectoryChildrenAsync(docsNode.FileNodeIdentity)).Select(n => n.FileName));
        var cache = h.Scope.Resolve<IMetadataReadCache>();
        var updatedFolders = new ConcurrentQueue<string>();
        // The observer collects ids of folders whose cached contents were updated, and the docs
        // folder must be among them.
        cache.RegisterFolderObserver(new FolderObserver(updatedFolders));

        var added = h.Frame.Store.AddFile(docs, "new.txt", "n"u8.ToArray());
        h.Frame.Store.Rename(old, "renamed.txt", null);
        await DriveHarness.EventuallyAsync(() => cache.TryGetChildren(docs, out var children)
            && children.Select(c => c[0].Name).Order().SequenceEqual(["new.txt", "renamed.txt"]), "the cache to see the remote change", 10);
        Assert.Contains(docs, updatedFolders);
        // The file-system listing must agree with what the cache shows.
        Assert.Equal(["new.txt", "renamed.txt"], (await h.Fs.ListDirectoryChildrenAsync(docsNode.FileNodeIdentity)).Select(n => n.FileName).Order());
        return added;
    }

    /// <summary>
    /// ConcurrentQueue lets callbacks on other threads add ids while the test reads them.
    /// </summary>
    private sealed class FolderObserver(ConcurrentQueue<string> ids) : IMetadataReadCacheFolderObserver
    {
        public void OnFolderContentsUpdated(string assetId) => ids.Enqueue(assetId);
    }

    private sealed class PollingObserver(ConcurrentQueue<string> ids) : IMetadataPollingObserver
    {
        public Task NotifyRefreshAsync(HashSet<string> changedAssetIds, CancellationToken token = default)
        {
            foreach (var id in changedAssetIds) ids.Enqueue(id);
            return Task.CompletedTask;
        }
    }
}
