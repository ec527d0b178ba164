/*
 * Drives the IFrameApiClient from the class fixture and asserts on both the mapped results and the
 * requests the served store logged. Each test seeds or inspects the store through fx.Frame.Store.
 * A test that checks a request count clears fx.Requests just before the calls it means to count,
 * then counts log entries by method-and-path prefix. Because one fixture serves the whole class,
 * tests that change the token, proxy or upload rate put it back before they end.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using ConfigurationSupport;
using DateTimeSupport;
using FileSystemDataGateway.Drives;
using FileSystemDataGateway.Metadata.FileNodes;
using FrameApi;
using FrameApi.Client;
using FrameApi.RateLimiting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Tests.FrameApi;

/// <summary>
/// xUnit builds one FrameApiFixture for the whole class, so the store, the request log, the token
/// and the settings persist from one test to the next.
/// </summary>
public sealed class FrameApiClientTests(FrameApiFixture fx) : IClassFixture<FrameApiFixture>
{
    private IFrameApiClient C => fx.Client;
    /// <summary>
    /// The ids of the account, project and root folder the served store was seeded with.
    /// </summary>
    private string Account => fx.Frame.AccountId;
    private string Project => fx.Frame.ProjectId;
    private string Root => fx.Frame.RootAssetId;

    /// <summary>
    /// Takes ownership of the stream: the await using disposes it after the copy, so callers pass
    /// returned streams straight in with no using of their own.
    /// </summary>
    private static async Task<byte[]> ReadAllAsync(Stream stream)
    {
        await using (stream)
        {
            var buffer = new MemoryStream();
            await stream.CopyToAsync(buffer);
            return buffer.ToArray();
        }
    }

    [Fact]
    public async Task Reads_ProjectPagedChildrenAssetBulkAndVersions_MapNames()
    {
        var store = fx.Frame.Store;
        Assert.Equal(Root, (await C.GetProjectAsync(Account, Project)).RootAssetId);
        var folder = store.AddFolder(Root, "Many");
        // 2001 subfolders plus the file make 2002 children, more than one page holds.
        for (var i = 0; i < 2001; i++) store.AddFolder(folder, $"d{i}");
        // The name holds a slash and an e followed by a combining acute accent; it is read back
        // with a colon and a precomposed é, so names are mapped and normalised on the way in.
        var fileId = store.AddFile(folder, "a/b e\u0301.txt", "hello"u8.ToArray());

        fx.Requests.Clear();
        var children = await C.GetFolderChildrenAsync(Account, Project, folder);
        Assert.Equal(2002, children.Count); // two pages of 2000, the second asked for with the `after` token
        Assert.Equal(2, fx.Requests.Count($"GET /mounted-storage/accounts/{Account}/projects/{Project}/folders/{folder}/assets"));

        var file = await C.GetAssetByIdAsync(Account, Project, fileId);
        Assert.Equal(("a:b \u00e9.txt", 5UL, folder, "uploaded"), (file.Name, file.Size, file.ParentFolderId, file.Status));
        // The file was added last, so it is the final listed child, and an asset mapped from a
        // listing equals one fetched by id.
        Assert.Equal(file, children[^1]);

        // An unknown id does not fail the batch: it comes back as an entry whose FrameAsset is
        // null.
        var bulk = await C.BatchGetAssetByIdsAsync(Account, Project, [fileId, "unknown"], CancellationToken.None);
        Assert.Equal(file, bulk.Single(b => b.Id == fileId).FrameAsset);
        Assert.Null(bulk.Single(b => b.Id == "unknown").FrameAsset);
        // A file with no newer version has a stack of just itself.
        Assert.Equal(new[] { fileId }, (await C.GetVersionStackAsync(Account, Project, fileId)).Select(a => a.Id));
    }

    [Fact]
    public async Task MultipartUpload_PartsCopiesAndCompletes_ThenRangedDownloadsReadIt()
    {
        var content = new byte[3000];
        new Random(7).NextBytes(content);
        // The 3000 seeded bytes are split 1000 and 2000 for parts 1 and 2.
        byte[][] pieces = [content[..1000], content[1000..]];
        var created = await C.CreateFileMultipartAsync(Account, Project, Root, "clip:1.bin", false, null, null!);
        // The colon given on create is stored as a slash, the reverse of the mapping on reads.
        Assert.Equal("clip/1.bin", fx.Frame.Store.NameOf(created.AssetId));
        var batch = await C.CreateUrlBatchAsync(fx.Address(created.AssetId), new() { Parts = [new() { Number = 1 }, new() { Number = 2 }] });
        // Slots for new parts carry upload URLs, hence the cast to PartWithUrls.
        var slots = batch.Parts.Cast<CreateUrlBatchResponse.PartWithUrls>().ToList();

        // The first PUT fails after the server read its body: the retry must send the whole part again.
        fx.Requests.Clear();
        // The predicate matches only part PUTs, so the one failure lands on the first part's first
        // attempt.
        fx.Requests.FailOnce = r => r.Method == HttpMethod.Put && r.RequestUri!.AbsolutePath.StartsWith("/storage/parts/");
        for (var i = 0; i < 2; i++)
        {
            var piece = pieces[i];
            // The checksum factory wraps a fresh MemoryStream over the same piece, so hashing does
            // not move the upload stream's position.
            await C.PutAssetPartContentsAsync(() => Task.FromResult(slots[i]), created.ContentType, new MemoryStream(piece),
                () => Checksum.Calculate(new MemoryStream(piece), Checksum.HashAlgorithm.MD5));
        }
        // Two parts plus one retry of the failed PUT make three part PUTs.
        Assert.Equal(3, fx.Requests.Count("PUT /storage/parts/"));
        // Part 2 starts at file offset 1000, and RangeHeaderValue ends are inclusive: bytes 10 to
        // 19 of the part are the 10 bytes content[1010..1020].
        Assert.Equal(content[1010..1020], await ReadAllAsync(await C.GetAssetPartContentsAsync(() => Task.FromResult(slots[1]), new RangeHeaderValue(10, 19))));

        // Upload slots carry no copy range: the whole uploaded part is copied.
        var parts = new List<CompleteBatchRequest.Part>();
        foreach (var slot in slots)
            parts.Add(new() { Number = slot.Number, Etag = (await C.CopyUploadPartAsync(() => Task.FromResult<CreateUrlBatchResponse.Part>(slot))).Etag });
        // A fixed time, so the completed asset's LastModifiedAt can be compared exactly.
        var modified = new DateTimeOffset(2024, 1, 2, 3, 4, 5, TimeSpan.Zero);
        // Filesize is the 1000 + 2000 bytes of the two parts.
        var done = await C.CompleteBatchAsync(fx.Address(created.AssetId), new() { Parts = parts, LastModifiedAt = modified.ToIsoString(), Filesize = 3000 });
        Assert.Equal(("uploaded", 3000UL, modified), (done.Status, done.Size, done.LastModifiedAt));

        var url = await C.GetAssetDownloadUrlAsync(Account, Project, created.AssetId);
        // The inclusive range 500 to 2499 is 2000 bytes and crosses the join of the two parts at
        // offset 1000.
        Assert.Equal(content[500..2500], await ReadAllAsync(await C.GetAssetContentsAsync(_ => Task.FromResult(url), created.AssetId, new RangeHeaderValue(500, 2499))));

        // A second version made by copying a range of the first one's content.
        var v2 = await C.CreateFileMultipartAsync(Account, Project, Root, "clip:1.bin", false, created.AssetId, null!);
        var copy = (await C.CreateUrlBatchAsync(fx.Address(v2.AssetId), new()
        {
            Parts = [new() { Number = 1, OriginalAssetId = created.AssetId, Range = CreateUrlBatchRequest.Range.Of(1000, 2999) }]
        })).Parts.Single();
        Assert.Equal(new CopySourceRange { Start = 1000, End = 3000 }, copy.CopySourceRange);
        var etag = (await C.CopyUploadPartAsync(() => Task.FromResult(copy))).Etag;
        // The stack is read down to its newest finished version.
        Assert.Equal(new[] { v2.AssetId, created.AssetId }, (await C.GetVersionStackAsync(Account, Project, created.AssetId)).Select(a => a.Id));
        await C.CompleteBatchAsync(fx.Address(v2.AssetId), new() { Parts = [new() { Number = 1, Etag = etag }], Filesize = 2000 });
        // Once v2 is complete it is the newest finished version, so the read stops there and the
        // first version drops out.
        Assert.Equal(new[] { v2.AssetId }, (await C.GetVersionStackAsync(Account, Project, created.AssetId)).Select(a => a.Id));
        var v2Url = await C.GetAssetDownloadUrlAsync(Account, Project, v2.AssetId);
        // The range ends far beyond the 2000-byte file, and only the bytes that exist,
        // content[1000..], come back.
        Assert.Equal(content[1000..], await ReadAllAsync(await C.GetAssetContentsAsync(_ => Task.FromResult(v2Url), v2.AssetId, new RangeHeaderValue(0, 5242879))));

        // A 404 from the CDN means the content is not there: no retry.
        fx.Requests.Clear();
        await Assert.ThrowsAsync<DownloadException>(() =>
            C.GetAssetContentsAsync(_ => Task.FromResult(url with { Url = fx.Frame.BaseUrl + "/cdn/none" }), "none"));
        Assert.Equal(1, fx.Requests.Count("GET /cdn/"));
    }

    [Fact]
    public async Task CreateFolderAndSymlink_SetModifiedAt_EncryptionKeyOnce_ShareLink()
    {
        // The returned name keeps the colon while the store holds a slash.
        var folder = await C.CreateFolderAsync(Account, Project, Root, "Docs:2024");
        Assert.Equal(("Docs:2024", "Docs/2024"), (folder.Name, fx.Frame.Store.NameOf(folder.Id)));
        // 1230 ticks is 123 microseconds, so the equality checks that the time round-trips below
        // millisecond precision.
        var when = new DateTimeOffset(2024, 5, 6, 7, 8, 9, TimeSpan.Zero).AddTicks(1230);
        var touched = await C.SetLastModifiedAtAsync(new() { AssetAddress = fx.Address(folder.Id), LastModifiedAt = when });
        Assert.Equal(when, touched.LastModifiedAt);

        // The symlink target travels in the opaque metadata and the body is uploaded empty, so the
        // asset reads as size 0 with SymlinkSource /x/y.
        var link = await C.CreateFileAsync(Account, Project, folder.Id, "link", OpaqueMetadataWrapper.BuildForSymlink(true, "/x/y"));
        await C.PutAssetContentsAsync(link.Url, link.ContentType, new MemoryStream());
        var linkAsset = await C.GetAssetByIdAsync(Account, Project, link.Asset.Id);
        Assert.Equal(("uploaded", 0UL, "/x/y"), (linkAsset.Status, linkAsset.Size, linkAsset.SymlinkSource?.SourcePath));

        byte[] key = [1, 2, 3];
        var keyed = await C.CreateEncryptionMetadataForAssetAsync(Account, Project, folder.Id, key);
        Assert.Equal(key, keyed.EncryptionMetadata?.Key);
        fx.Requests.Clear();
        Assert.Null(await C.CreateEncryptionMetadataForAssetAsync(Account, Project, folder.Id, [4])); // 409: already has a key
        // A single POST shows the 409 ends the call with null rather than being retried.
        Assert.Equal(1, fx.Requests.Count("POST "));

        var shareId = await C.CreateShareLinkAsync(new()
        {
            ProjectAddress = new() { AccountId = Account, ProjectId = Project }, AssetIds = [folder.Id, link.Asset.Id]
        });
        // The store reports stored names, so the folder appears with its slash.
        Assert.Equal(new[] { "Docs/2024", "link" }, fx.Frame.Store.SharedAssetNames(shareId));
    }

    [Fact]
    public async Task RenameMoveDelete_DeleteOfAnOldVersionIsRebasedOnTheHead()
    {
        var store = fx.Frame.Store;
        var (a, b) = (store.AddFolder(Root, "A"), store.AddFolder(Root, "B"));
        var file = store.AddFile(a, "old.txt", [1]);

        var renamed = await C.RenameAssetAsync(new() { AssetAddress = fx.Address(file), NewName = "new:1.txt" });
        // Renaming stores the colon as a slash but returns the local name.
        Assert.Equal(("new:1.txt", "new/1.txt"), (renamed.SourceAssets.Single().Name, store.NameOf(file)));
        var moved = await C.MoveAssetAsync(new() { AssetAddress = fx.Address(file), DestinationParentId = b });
        Assert.Equal(b, moved.SourceAssets.Single().ParentFolderId);
        // A plain move reports no OriginalAsset.
        Assert.Null(moved.OriginalAsset);

        // Stacking v2 on the file leaves the file as an older version, no longer the head.
        var v2 = await C.CreateFileMultipartAsync(Account, Project, b, "new:1.txt", false, file, null!);
        fx.Requests.Clear();
        var deleted = await C.DeleteAssetAsync(new() { AssetAddress = fx.Address(file) }); // 422: not the head
        // The result is v2: after the first DELETE is refused, the client deletes the head
        // instead, which the second logged DELETE shows.
        Assert.Equal((v2.AssetId, true), (deleted.Id, deleted.IsDeleted));
        Assert.Equal(2, fx.Requests.Count("DELETE "));
        // The old version also reads as deleted afterwards.
        Assert.True((await C.GetAssetByIdAsync(Account, Project, file)).IsDeleted);
    }

    [Fact]
    public async Task Retries_AbortOnRefusedProjectRead_RetryAssetReadsUpToTheConfiguredCount()
    {
        // A wrong token makes the server refuse with 401.
        fx.SetToken("wrong");
        try
        {
            fx.Requests.Clear();
            var refused = await Assert.ThrowsAsync<HttpRequestException>(() => C.GetProjectAsync(Account, Project));
            // One GET: a refused project read is not retried.
            Assert.Equal((HttpStatusCode.Unauthorized, 1), (refused.StatusCode, fx.Requests.Count("GET ")));
        }
        finally
        {
            // Restored in finally so a failed assertion does not leave the shared fixture on the
            // wrong token.
            fx.SetToken("test-token");
        }

        fx.Requests.Clear();
        // Unlike the refused project read, this 404 is retried before it is rethrown.
        var missing = await Assert.ThrowsAsync<HttpRequestException>(() => C.GetAssetByIdAsync(Account, Project, "missing"));
        Assert.Equal((HttpStatusCode.NotFound, 2), (missing.StatusCode, fx.Requests.Count("GET "))); // FRAME_API_MAX_RETRIES=1

        // AssetStatusWatcher polls on past a failed read: here a token refreshed between two polls.
        var polled = fx.Frame.Store.AddFile(Root, "polled.txt", "abc"u8.ToArray());
        var drive = new DriveConfig { AccountId = Account, ProjectId = Project, MountPointName = "p", RootAssetId = Root, IsWindowsCompatabilityEnabled = false };
        // The last argument runs between polls; here it restores the good token so a later poll
        // can succeed.
        var watcher = new AssetStatusWatcher(C, drive, NullLogger<AssetStatusWatcher>.Instance, (_, _) => { fx.SetToken("test-token"); return Task.CompletedTask; });
        fx.SetToken("wrong");
        try
        {
            // With the token wrong at the start the first poll fails, yet the watcher still
            // returns the asset.
            Assert.Equal(polled, (await watcher.WaitForAssetStatus(polled, 3))?.Id);
        }
        finally
        {
            fx.SetToken("test-token");
        }
    }

    [Fact]
    public async Task Proxy_SetRoutesCallsThroughIt_ClearRestoresTheNamedClients()
    {
        var proxy = fx.Services.GetRequiredService<ProxyHttpClientFactory>();
        // The proxy address is the server's own base URL, so the calls still reach it.
        await proxy.SetProxyAsync(fx.Frame.BaseUrl, "user", "secret");
        fx.Requests.Clear();
        Assert.Equal(Root, (await C.GetProjectAsync(Account, Project)).RootAssetId);
        // An empty prefix matches every logged entry, so zero means no routed call was logged as a
        // direct request.
        Assert.Equal(0, fx.Requests.Count(""));

        proxy.ClearProxy();
        Assert.Equal(Root, (await C.GetProjectAsync(Account, Project)).RootAssetId);
        // After ClearProxy the named clients go straight to the server again, and its log shows
        // one GET.
        Assert.Equal(1, fx.Requests.Count("GET "));
    }

    [Fact]
    public async Task UploadRateLimit_FollowsTheSetting_AndSlowsReads()
    {
        var limiter = fx.Services.GetRequiredService<IRateLimiters>().UploadRateLimiter;
        Assert.False(limiter.IsActive);
        fx.AppConfig.TrySetConfigValue(Settings.MaxUploadMegabitsPerSecond, 10); // 1.25 MB/s
        try
        {
            // The setting reaches the limiter at once, with nothing rebuilt.
            Assert.Equal(10, limiter.ActiveRateLimitMbps);
            var watch = Stopwatch.StartNew();
            // 2,500,000 bytes at 1.25 MB/s take two seconds; the wide bounds still show the read
            // was slowed.
            await ReadAllAsync(new RateLimitedStream(new MemoryStream(new byte[2_500_000]), limiter));
            Assert.InRange(watch.Elapsed, TimeSpan.FromSeconds(0.8), TimeSpan.FromSeconds(10));
        }
        finally
        {
            // Cleared in finally so the limit does not slow later tests; IsActive turning false
            // shows clearing switches the limiter off.
            fx.AppConfig.TryClearConfigValue(Settings.MaxUploadMegabitsPerSecond);
        }
        Assert.False(limiter.IsActive);
    }
}
