/*
 * Exercises one drive's gateway services: file operations through fx.Fs, and pending operations,
 * the metadata read cache and the chunk reader resolved from fx.Scope. The store is seeded and
 * inspected directly, while results are checked both locally and on the store side. Work that
 * finishes in the background, such as uploads, persisted operations and reference releases, is
 * awaited with EventuallyAsync on a condition plus a description of what is awaited.
 */
using System.Text;
using System.Text.Json;
using Autofac;
using FileSystemDataGateway;
using FileSystemDataGateway.Chunks;
using FileSystemDataGateway.Metadata;
using FileSystemDataGateway.Metadata.Cache;
using FileSystemSupport;
using Xunit;

namespace Tests.Gateway;

/// <summary>One drive's FileSystemDataGateway services as the program wires them, over the Frame stand-in; no volume is mounted.</summary>
public sealed class GatewayDriveFixture() : DriveHarness(mount: false);

/// <summary>
/// One fixture serves the class, so each test works on its own file and folder names in the shared
/// store.
/// </summary>
public class GatewayDriveTests(GatewayDriveFixture fx) : IClassFixture<GatewayDriveFixture>
{
    [Fact]
    public async Task WrittenBytes_AreReadBackFromTheWriteBuffer_AndUploadedOnLastClose()
    {
        // On success the call returns the new node and an open handle, hence the null-forgiving
        // uses below.
        var (result, node, handle) = await fx.Fs.TryCreateFileAsync("written.bin");
        Assert.Equal(MetadataOperationResult.Success, result);
        var first = Encoding.ASCII.GetBytes("hello gateway ");
        var second = Encoding.ASCII.GetBytes("and its write buffer");

        // Each write returns the updated node, which the next write or truncate takes in.
        node = await fx.WriteAsync(handle!, node!, first, 0);
        node = await fx.WriteAsync(handle!, node, second, (ulong)first.Length);
        var expected = first.Concat(second).ToArray();
        Assert.Equal((ulong)expected.Length, node.FileSize);

        // The buffer is 8 bytes longer than the content, so BytesTransferred shows the read stops
        // at end of file.
        var readBack = new byte[expected.Length + 8];
        using (var pointer = CancellablePointer.From(readBack.AsMemory()))
        {
            var read = await fx.Fs.ReadAsync(handle!, 0, (ulong)readBack.Length, pointer);
            Assert.Equal(ReadStatus.Success, read.Status);
            Assert.Equal(expected.Length, read.BytesTransferred);
        }
        Assert.Equal(expected, readBack[..expected.Length]);

        // Shrink, then write past the end: the gap reads as zeros.
        node = (await fx.Fs.TruncateAsync(handle!, node, 5)).FileNode;
        node = await fx.WriteAsync(handle!, node, "!!"u8.ToArray(), 8);
        // Truncating to 5 keeps "hello"; writing 2 bytes at offset 8 leaves offsets 5 to 7 as
        // zeros, for 10 bytes in all.
        expected = [.. "hello"u8, 0, 0, 0, .. "!!"u8];
        Assert.Equal((ulong)expected.Length, node.FileSize);

        // Closing the last handle starts the upload in the background, hence the wait on the
        // store.
        await handle!.CloseAsync();
        await GatewayDriveFixture.EventuallyAsync(
            () => fx.Frame.Store.FindId("written.bin") is { } id && fx.Frame.Store.ReadContent(id)?.SequenceEqual(expected) == true,
            "the upload to reach Frame");
    }

    [Fact]
    public async Task RenameOverAPendingDelete_CancelsTheDelete_AndStacksOnTheOriginal()
    {
        var store = fx.Frame.Store;
        store.AddFile(fx.Frame.RootAssetId, "target.txt", "old"u8.ToArray());
        var folderId = store.AddFolder(fx.Frame.RootAssetId, "incoming");
        store.AddFile(folderId, "new.txt", "new"u8.ToArray());
        // The cast gives the test access to the pause, the resume and Count.
        var pending = (PendingOperations)fx.Scope.Resolve<IPendingOperations>();

        var moving = (await fx.NodeAsync("incoming/new.txt")).FileNodeIdentity;
        // Pausing first keeps the delete queued, so the rename meets it still pending.
        pending.PauseProcessingForTests();
        await fx.Fs.DeleteAsync("target.txt");
        await Task.Delay(300); // the delete is ready to persist after 100 ms, and waits on the pause
        Assert.Equal(MetadataOperationResult.Success, await fx.Fs.RenameAsync("incoming/new.txt", "target.txt"));

        // Listings show the pending state: the renamed file in place of the deleted one.
        Assert.Equal(moving, (await fx.NodeAsync("target.txt")).FileNodeIdentity);
        // The source folder lists empty because its only file moved out.
        Assert.Empty(await fx.Fs.ListDirectoryChildrenAsync((await fx.NodeAsync("incoming")).FileNodeIdentity));

        pending.ResumeProcessingForTests();
        // A Count of zero means both the delete and the rename have been persisted.
        await GatewayDriveFixture.EventuallyAsync(() => pending.Count == 0, "the pending operations to persist");

        var stackId = store.FindId("target.txt")!;
        // The name now holds the renamed file's content.
        Assert.Equal("new"u8.ToArray(), store.ReadContent(stackId));
        var stack = JsonSerializer.SerializeToElement(store.VersionStack(stackId, 10, null, "")).GetProperty("data");
        Assert.Equal(2, stack.GetArrayLength()); // had the delete run, the original would be gone and nothing stacked
    }

    [Fact]
    public async Task MetadataCache_ServesVersionStacksAndEdges_AndDropsWhatFrameDeleted()
    {
        var store = fx.Frame.Store;
        var folderId = store.AddFolder(fx.Frame.RootAssetId, "cached");
        var fileId = store.AddFile(folderId, "doomed.txt", "x"u8.ToArray());
        var cache = fx.Scope.Resolve<IMetadataReadCache>();
        var fetcher = fx.Scope.Resolve<IAssetFetcher>();

        // The listing fills the cache, so TryGetEdges then finds the child by folder and name.
        var children = await fetcher.ListDirectoryChildrenAsync(folderId, CancellationToken.None);
        Assert.Equal("doomed.txt", Assert.Single(children)[0].Name);
        Assert.True(cache.TryGetEdges(folderId, "doomed.txt", out var edges));
        Assert.Equal(fileId, Assert.Single(edges).Id);
        Assert.IsType<VersionStackResult.Found>(await fetcher.TryGetVersionStackAsync(fileId, CancellationToken.None));
        // The root folder also yields a Found version stack.
        Assert.IsType<VersionStackResult.Found>(await fetcher.TryGetVersionStackAsync(fx.Frame.RootAssetId, CancellationToken.None));

        // Deleting in the store directly leaves the cache stale until RefreshFolderAsync, which
        // returns the ids it dropped.
        store.Delete(fileId);
        Assert.Contains(fileId, await cache.RefreshFolderAsync(folderId, CancellationToken.None));
        Assert.Empty(await fetcher.ListDirectoryChildrenAsync(folderId, CancellationToken.None));
        Assert.Empty(await fetcher.TryGetAssetsByNameAsync(folderId, "doomed.txt", CancellationToken.None));
        // After the refresh, listing, name lookup and version stack all treat the file as gone,
        // the last as Deleted rather than an error.
        Assert.IsType<VersionStackResult.Deleted>(await fetcher.TryGetVersionStackAsync(fileId, CancellationToken.None));
    }

    [Fact]
    public async Task ChunkStream_ReadsAFile_AndReleasesTheChunksItRead()
    {
        var content = Encoding.ASCII.GetBytes("streamed through the chunk reader");
        fx.Frame.Store.AddFile(fx.Frame.RootAssetId, "streamed.txt", content);
        // The manifest lists a single chunk, index 0 of the file's node.
        var key = new ChunkKey((await fx.CacheableNodeAsync("streamed.txt")).FileNodeIdentity, 0);
        await using var stream = new ChunkStream(fx.Scope.Resolve<IChunkReaderRepository>(), WritableChunkManifest.Initialize([key]),
            ChunkConfig.Default.MaxByteSize, (ulong)content.Length);

        var read = new byte[content.Length];
        // ReadExactlyAsync throws if the stream ends early, so passing proves every byte was
        // delivered.
        await stream.ReadExactlyAsync(read);
        Assert.Equal(content, read);
        // Finds the cache entry for the chunk just read so its reference count can be watched.
        var cached = ((ChunkMemoryCache)fx.Scope.Resolve<IChunkMemoryCache>()).Entries.Single(e => e.Content.Key == key).Content;
        // Once the disk cache's write is done, only the memory cache's own reference is left.
        await GatewayDriveFixture.EventuallyAsync(() => cached.ReferenceCount == 1, "the chunk's references to be released", seconds: 5);
    }
}
