// Stand-in for the remote Frame API that the FrameApiClient and FileSystemDataGateway's MetadataStreaming call: the mounted-storage
// REST API, its S3-like part storage and copy URLs, the download CDN, the metadata websocket and the web pages that
// share links open. A working server on 127.0.0.1 over a real in-memory store (Store.cs); routes, JSON names,
// headers and statuses follow what the client sends and reads.
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace FrameApiStandIn;

public sealed record StandInOptions
{
    public string? Token { get; init; }            // set: only "Bearer <Token>" is accepted (else 401); unset: any non-empty bearer
    public string ProjectName { get; init; } = "My Project";
    public string? AccountId { get; init; }
    public string? ProjectId { get; init; }
    public string? SeedDir { get; init; }
    public bool Verbose { get; init; }
}

public sealed class FrameStandIn : IAsyncDisposable
{
    private readonly WebApplication _app;

    public string BaseUrl { get; }
    public string WebsocketUrl => BaseUrl.Replace("http", "ws") + "/mounted-storage-ws/websocket";
    public Store Store { get; }
    public PhoenixHub Hub { get; }
    public string AccountId => Store.AccountId;
    public string ProjectId => Store.ProjectId;
    public string RootAssetId => Store.RootId;

    private FrameStandIn(WebApplication app, string baseUrl, Store store, PhoenixHub hub) =>
        (_app, BaseUrl, Store, Hub) = (app, baseUrl, store, hub);

    /// <summary>Starts the stand-in on http://127.0.0.1:<paramref name="port"/> (0 = an ephemeral port; see BaseUrl).</summary>
    public static async Task<FrameStandIn> StartAsync(int port = 0, StandInOptions? options = null)
    {
        options ??= new StandInOptions();
        var store = new Store(options.AccountId ?? Guid.NewGuid().ToString(), options.ProjectId ?? Guid.NewGuid().ToString(), options.ProjectName);
        var hub = new PhoenixHub($"mounted_storage:{store.ProjectId}");
        store.Changed += hub.AssetUpdated;
        if (options.SeedDir != null) store.SeedFrom(options.SeedDir);

        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.WebHost.UseKestrel(k => { k.Listen(IPAddress.Loopback, port); k.Limits.MaxRequestBodySize = null; });
        builder.Logging.ClearProviders();
        if (options.Verbose) builder.Logging.AddSimpleConsole().AddFilter("Microsoft.AspNetCore.Hosting.Diagnostics", LogLevel.Information);
        builder.Services.Configure<HostOptions>(o => o.ShutdownTimeout = TimeSpan.FromSeconds(5));
        builder.Services.Configure<ConsoleLifetimeOptions>(o => o.SuppressStatusMessages = true);
        var app = builder.Build();
        Map(app, store, hub, options.Token);
        await app.StartAsync();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return new FrameStandIn(app, address.TrimEnd('/'), store, hub);
    }

    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
        Store.Dispose();
    }

    private record Wrapped<T>(T Data);
    private record CreateBody(string? Name, string? Type, string? OriginalAssetId, bool? OriginalAssetIdIsZeroBytes, string? OpaqueMetadata);
    private record MoveBody(string? DestinationParentId, string? OriginalAssetId);
    private record RenameBody(string? Name, string? OriginalAssetId);
    private record LastModifiedBody(string? LastModifiedAt);
    private record ShareBody(string[]? AssetIds);
    private record UrlBatchBody(List<Store.UrlPart>? Parts);
    private record CompleteBody(List<Store.CompletePart>? Parts, string? LastModifiedAt, long? Filesize);

    private static string Origin(HttpRequest r) => $"{r.Scheme}://{r.Host}";

    private static bool Authorized(HttpRequest r, string? token)
    {
        string? auth = r.Headers.Authorization;
        if (string.IsNullOrEmpty(auth)) auth = r.Query["Authorization"]; // the websocket also sends it in the query
        return auth is { Length: > 7 } && auth.StartsWith("Bearer ", StringComparison.Ordinal) && (token == null || auth[7..] == token);
    }

    private static void Map(WebApplication app, Store store, PhoenixHub hub, string? token)
    {
        app.Use(async (ctx, next) =>
        {
            try { await next(ctx); }
            catch (ApiError e) when (!ctx.Response.HasStarted)
            {
                ctx.Response.Clear();
                ctx.Response.StatusCode = e.Status;
                await ctx.Response.WriteAsJsonAsync(new { errors = new[] { new { status = e.Status, detail = e.Message } } });
            }
        });
        app.UseWebSockets();

        // ---- REST (FrameApiClient): every call carries "Authorization: Bearer <token>" ----
        var api = app.MapGroup("/mounted-storage/accounts/{accountId}/projects/{projectId}").AddEndpointFilter(async (ctx, next) =>
        {
            var rv = ctx.HttpContext.Request.RouteValues;
            if (!Authorized(ctx.HttpContext.Request, token)) return Results.Json(new { errors = new[] { new { detail = "unauthorized" } } }, statusCode: 401);
            if ((string?)rv["accountId"] != store.AccountId || (string?)rv["projectId"] != store.ProjectId)
                return Results.Json(new { errors = new[] { new { detail = "project not found" } } }, statusCode: 404);
            return await next(ctx);
        });
        string BasePath() => $"/mounted-storage/accounts/{store.AccountId}/projects/{store.ProjectId}";
        int PageSize(HttpRequest r, int dflt) => int.TryParse(r.Query["page_size"], out var n) && n > 0 ? n : dflt;

        api.MapGet("", () => Results.Json(store.Project()));
        api.MapGet("/folders/{folderId}/assets", (string folderId, HttpRequest r) =>
            Results.Json(store.Children(folderId, PageSize(r, 2000), r.Query["after"], BasePath())));
        api.MapPost("/folders/{folderId}/assets", (string folderId, Wrapped<CreateBody> body, HttpRequest r) =>
            Results.Json(store.Create(folderId, body.Data?.Name, body.Data?.Type, body.Data?.OriginalAssetId, body.Data?.OriginalAssetIdIsZeroBytes,
                body.Data?.OpaqueMetadata, v2: r.Headers["X-Upload-Version"] == "v2", Origin(r))));
        api.MapPost("/assets/bulk", (Wrapped<List<string>> body) => Results.Json(store.Bulk(body.Data ?? [])));
        api.MapGet("/assets/{id}", (string id) => Results.Json(store.AssetById(id)));
        api.MapGet("/assets/{id}/versions", (string id, HttpRequest r) =>
            Results.Json(store.VersionStack(id, PageSize(r, 10), r.Query["after"], BasePath())));
        api.MapGet("/assets/{id}/download-url", (string id, HttpRequest r) =>
            store.ContentBlob(id) is { } blob
                ? Results.Json(new { data = new { url = $"{Origin(r)}/cdn/{blob}", expiresAt = Store.Iso(Store.Now().AddHours(1)) } })
                : throw new ApiError(404, "asset has no content yet"));
        api.MapPost("/assets/{id}/opaque-metadata", (string id, Wrapped<string> body) => Results.Json(store.SetOpaqueMetadata(id, body.Data)));
        api.MapPost("/assets/{id}/batch-urls", (string id, UrlBatchBody body, HttpRequest r) => Results.Json(store.BatchUrls(id, body.Parts, Origin(r))));
        api.MapPost("/assets/{id}/complete", async (string id, CompleteBody body, CancellationToken ct) =>
            Results.Json(await store.CompleteAsync(id, body.Parts, body.LastModifiedAt, body.Filesize, ct)));
        api.MapPost("/assets/{id}/move", (string id, Wrapped<MoveBody> body) =>
            Results.Json(store.Move(id, body.Data?.DestinationParentId, body.Data?.OriginalAssetId)));
        api.MapPatch("/assets/{id}", (string id, Wrapped<RenameBody> body) => Results.Json(store.Rename(id, body.Data?.Name, body.Data?.OriginalAssetId)));
        api.MapDelete("/assets/{id}", (string id) => Results.Json(store.Delete(id)));
        api.MapPatch("/assets/{id}/set-last-modified-at", (string id, Wrapped<LastModifiedBody> body) =>
            Results.Json(store.SetLastModifiedAt(id, body.Data?.LastModifiedAt)));
        api.MapPost("/share", (Wrapped<ShareBody> body) => Results.Json(store.Share(body.Data?.AssetIds)));

        // ---- storage and CDN: the URLs handed out above carry their own authority (no bearer) ----
        app.MapPut("/storage/parts/{id}/{number:int}", async (string id, int number, HttpRequest r, HttpResponse res, CancellationToken ct) =>
        {
            res.Headers.ETag = $"\"{await store.PutPartAsync(id, number, r.Body, ct)}\"";
            return Results.Ok();
        });
        app.MapGet("/storage/parts/{id}/{number:int}", (string id, int number, HttpRequest r) =>
            ServeBlob(store, r, store.PartBlob(id, number), "application/octet-stream"));
        // S3's UploadPartCopy names its source in the x-amz-copy-source header and its byte range
        // in x-amz-copy-source-range; this route reads the source from the src query value and the
        // range from the ordinary Range header instead.
        app.MapPut("/storage/copy/{id}/{number:int}", async (string id, int number, string? src, HttpRequest r, CancellationToken ct) =>
        {
            var blob = store.CopySourceBlob(src ?? "") ?? throw new ApiError(404, "no such copy source");
            await using var source = File.OpenRead(store.BlobPath(blob));
            long from = 0, length = source.Length;
            if (r.GetTypedHeaders().Range?.Ranges.SingleOrDefault() is { From: { } f, To: { } t })
            {
                if (f > t || t >= source.Length) throw new ApiError(416, $"range {f}-{t} outside source of {source.Length} bytes");
                (from, length) = (f, t - f + 1);
            }
            source.Seek(from, SeekOrigin.Begin);
            var (copied, _, md5) = await store.WriteBlobAsync(source, length, ct);
            store.SetCopiedPart(id, number, copied, md5);
            return Results.Content("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<CopyPartResult xmlns=\"http://s3.amazonaws.com/doc/2006-03-01/\">" +
                $"<LastModified>{Store.Iso(Store.Now())}</LastModified><ETag>\"{md5}\"</ETag></CopyPartResult>", "application/xml");
        });
        app.MapPut("/storage/objects/{id}", async (string id, HttpRequest r, HttpResponse res, CancellationToken ct) =>
        {
            res.Headers.ETag = $"\"{await store.PutObjectAsync(id, r.Body, ct)}\"";
            return Results.Ok();
        });
        app.MapGet("/cdn/{blob}", (string blob, HttpRequest r) =>
            ServeBlob(store, r, File.Exists(store.BlobPath(blob)) ? blob : null, "application/octet-stream"));

        // ---- metadata websocket ----
        var stopping = app.Lifetime.ApplicationStopping;
        app.Map("/mounted-storage-ws/websocket", async (HttpContext ctx) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest) return Results.BadRequest();
            if (!Authorized(ctx.Request, token)) return Results.StatusCode(401);
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            await hub.RunAsync(ws, stopping);
            return Results.Empty;
        });

        // ---- proxy check (HEAD FrameApiUrl), web pages opened by share / "show in Frame" links, admin ----
        app.MapMethods("/", ["GET", "HEAD"], () => Results.Text("Frame API stand-in\n"));
        app.MapGet("/project/{projectId}/{**rest}", (string projectId, string? rest, string? share) =>
        {
            if (projectId != store.ProjectId) return Results.NotFound();
            var names = share != null ? store.SharedAssetNames(share) ?? throw new ApiError(404, "no such share")
                : rest?.Split('/')[^1] is { } id && store.NameOf(id) is { } n ? [n] : [];
            var items = string.Concat(names.Select(x => $"<li>{WebUtility.HtmlEncode(x)}</li>"));
            return Results.Content($"<html><body><h1>{WebUtility.HtmlEncode(store.ProjectName)}</h1><ul>{items}</ul></body></html>", "text/html");
        });
        app.MapGet("/admin/info", (HttpRequest r) => Results.Json(new
        {
            accountId = store.AccountId, projectId = store.ProjectId, projectName = store.ProjectName, rootAssetId = store.RootId,
            frameApiUrl = Origin(r), websocketUrl = Origin(r).Replace("http", "ws") + "/mounted-storage-ws/websocket", joinedSockets = hub.JoinedCount
        }));
        app.MapPost("/admin/drain", () => Results.Json(new { drained = hub.Drain() }));
    }

    /// <summary>Ranged GET of a blob. If-None-Match is dropped: the client always sends "*" and must never get a 304.</summary>
    private static IResult ServeBlob(Store store, HttpRequest r, string? blob, string contentType)
    {
        if (blob == null) return Results.NotFound();
        r.Headers.IfNoneMatch = default;
        return Results.File(store.BlobPath(blob), contentType, enableRangeProcessing: true);
    }
}
