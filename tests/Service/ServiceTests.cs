using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Autofac;
using ConfigurationSupport;
using FileSystemDataGateway;
using FileSystemDataGateway.Drives;
using FileSystemDataGateway.Errors;
using FileSystemSupport;
using FrameApiStandIn;
using IpcClientStandIn;
using Lanleriofs;
using Microsoft.Extensions.DependencyInjection;
using ServiceApi;
using ServiceApi.IPC;
using Xunit;

namespace Tests.Service;

/// <summary>
/// The service as the macOS/Linux start wires it (ServiceStart + lanleriofs' drive scope) over the Frame stand-in,
/// driven through its UI socket with the ipc-client stand-in; mounts go through the stubs/mount stand-ins.
/// Runs alone: other tests also mount through stubs/mount and count its records.
/// </summary>
[Collection(nameof(ServiceTests))]
public sealed class ServiceTests
{
    /// <summary>
    /// Ping answers without a session, while drive and cache jobs reply NotAuthorized until
    /// setAuthSession succeeds and again after deleteAuthSession.
    /// </summary>
    [Fact]
    public async Task PingAndAuthSessionGateTheDriveJobs()
    {
        await using var svc = await ServiceUnderTest.StartAsync();

        AssertOk(await svc.SendAsync("ping"), "booleanResponse");
        AssertError(await svc.SendAsync("mount", svc.Drive), ErrorCode.NotAuthorized);
        AssertError(await svc.SendAsync("getCacheStatus"), ErrorCode.NotAuthorized);

        AssertOk(await svc.SendAsync("setAuthSession", ServiceUnderTest.Session(TimeSpan.FromHours(1))), "booleanResponse");
        var status = AssertOk(await svc.SendAsync("getCacheStatus"), "getCacheStatusResponse");
        // The default cache folder is "Cache" under the data folder that StartAsync hands to
        // ServiceStart.Create.
        Assert.Equal(Path.Combine(svc.Dir, "Cache"), (string?)status["path"]);
        Assert.True((double)status["sizeLimitGB"]! > 0);

        AssertOk(await svc.SendAsync("deleteAuthSession"), "booleanResponse");
        AssertError(await svc.SendAsync("unmount", svc.Drive), ErrorCode.NotAuthorized);
    }

    [Fact]
    public async Task MountedDriveAnswersStatusErrorsPathsAndCancelUploads()
    {
        await using var svc = await ServiceUnderTest.StartAsync();
        // AddFolder returns the new folder's id, used as the parent of a.txt; the file id is kept
        // to check the URL and the reverse lookup below.
        var fileId = svc.Frame.Store.AddFile(svc.Frame.Store.AddFolder(svc.Frame.RootAssetId, "docs"), "a.txt", "abc"u8.ToArray());
        await svc.SignInAsync();

        // A two-character drive letter is refused with InvalidDriveLetter before any mount
        // happens.
        AssertError(await svc.SendAsync("mount", new { svc.Frame.AccountId, svc.Frame.ProjectId, mountPointDriveLetter = "AB" }), ErrorCode.InvalidDriveLetter);
        AssertOk(await svc.SendAsync("mount", svc.Drive), "booleanResponse");
        var status = AssertOk(await svc.SendAsync("getStatus", svc.Drive), "getStatusResponse");
        // The three status fields are compared as one tuple, so a failure shows all of them
        // together.
        Assert.Equal(("mounted", "idle", svc.MountPoint), ((string?)status["status"], (string?)status["uploadStatus"], (string?)status["mountPoint"]));
        Assert.Empty(AssertOk(await svc.SendAsync("getErrors", svc.Drive), "getErrorsResponse")["errors"]!.AsArray());
        // Clearing with the current time as the cutoff succeeds on a drive that has no errors.
        AssertOk(await svc.SendAsync("clearErrors", new { drive = svc.Drive, beforeEpochMillis = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() }), "booleanResponse");

        // The extension's getFrameUrl resolves the file by its path; openFileOrFolder maps its asset id back to it.
        var frameUrl = await svc.ExtensionAsync("getFrameUrl", new { filePath = svc.MountPoint + "/docs/a.txt" });
        // A file's URL has a "/view/" segment before the asset id; the folder URL in the next test
        // has none.
        Assert.Equal($"{svc.Frame.BaseUrl}/project/{svc.Frame.ProjectId}/view/{fileId}", (string?)AssertOk(frameUrl, "getFrameUrlResponse")["url"]);
        var opened = AssertOk(await svc.SendAsync("openFileOrFolder", new { drive = svc.Drive, assetId = fileId }), "openFileOrFolderResponse");
        Assert.Equal(svc.MountPoint + "/docs/a.txt", (string?)opened["path"]);

        AssertOk(await svc.SendAsync("cancelUploads", svc.Drive), "booleanResponse");
        // Cancelling uploads does not unmount: the drive still reports "mounted".
        Assert.Equal("mounted", (string?)(await svc.SendAsync("getStatus", svc.Drive)).body["status"]);
        AssertOk(await svc.SendAsync("unmount", svc.Drive), "booleanResponse");
        Assert.Equal("unmounted", (string?)AssertOk(await svc.SendAsync("getStatus", svc.Drive), "getStatusResponse")["status"]);
        // After unmount, getStatus still answers with "unmounted", but getErrors no longer finds
        // the drive and replies DriveNotFound.
        AssertError(await svc.SendAsync("getErrors", svc.Drive), ErrorCode.DriveNotFound);
    }

    [Fact]
    public async Task ExtensionHandlerServesDriveStatusShareLinksAndPreCache()
    {
        await using var svc = await ServiceUnderTest.StartAsync();
        var docsId = svc.Frame.Store.AddFolder(svc.Frame.RootAssetId, "docs");
        await svc.SignInAsync();

        var drives = AssertOk(await svc.ExtensionAsync("getStatus"), "getStatusResponse")["drives"]!.AsArray();
        // After sign-in and before any mount, the extension already lists exactly one drive, in
        // the "unmounted" state.
        Assert.Equal("unmounted", (string?)Assert.Single(drives)!["status"]);
        // Extension error replies are read as a raw code number from the body, compared with the
        // enum cast to int.
        Assert.Equal((int)ErrorCode.NoDrivesConfigured, (int)(await svc.ExtensionAsync("getShareUrl", new { paths = new[] { "/x" } })).body["code"]!);

        AssertOk(await svc.SendAsync("mount", svc.Drive), "booleanResponse");
        drives = AssertOk(await svc.ExtensionAsync("getStatus"), "getStatusResponse")["drives"]!.AsArray();
        Assert.Equal((svc.MountPoint, "mounted"), ((string?)drives[0]!["mountPoint"], (string?)drives[0]!["status"]));
        Assert.Equal($"{svc.Frame.BaseUrl}/project/{svc.Frame.ProjectId}/{docsId}",
            (string?)AssertOk(await svc.ExtensionAsync("getFrameUrl", new { filePath = svc.MountPoint + "/docs" }), "getFrameUrlResponse")["url"]);
        var share = (string)AssertOk(await svc.ExtensionAsync("getShareUrl", new { paths = new[] { svc.MountPoint + "/docs" } }), "getShareUrlResponse")["url"]!;
        // The share id is the rest of the URL after "?share=", which is 7 characters long; the
        // store maps that id back to the names of the shared assets.
        Assert.Equal(["docs"], svc.Frame.Store.SharedAssetNames(share[(share.IndexOf("?share=") + 7)..])!);
        // A path outside every mount point is refused with PathNotUnderAnyDrive.
        Assert.Equal((int)ErrorCode.PathNotUnderAnyDrive, (int)(await svc.ExtensionAsync("getFrameUrl", new { filePath = "/elsewhere/a" })).body["code"]!);

        AssertOk(await svc.ExtensionAsync("addPreCachePaths", new { paths = new[] { svc.MountPoint + "/docs" } }), "booleanResponse");
        // The pre-cache entry is stored relative to the mount point, so "<mountPoint>/docs" lists
        // as "/docs".
        Assert.Equal("/docs", (string?)Assert.Single(AssertOk(await svc.ExtensionAsync("getPreCacheStatus"), "getPreCacheStatusResponse")["entries"]!.AsArray())!["path"]);
        AssertOk(await svc.ExtensionAsync("removePreCachePaths", new { paths = new[] { svc.MountPoint + "/docs" } }), "booleanResponse");
        AssertOk(await svc.ExtensionAsync("ping"), "booleanResponse");
    }

    [Fact]
    public async Task PreCachePathsAreAddedListedAndRemoved()
    {
        await using var svc = await ServiceUnderTest.StartAsync();
        await svc.SignInAsync();

        AssertOk(await svc.SendAsync("addPreCachePaths", new { paths = new[] { "docs/a", "b" } }), "booleanResponse");
        var entries = AssertOk(await svc.SendAsync("getPreCacheStatus"), "getPreCacheStatusResponse")["entries"]!.AsArray();
        // Paths sent without a leading slash are listed with one; the reply order isn't fixed, so
        // the listed paths are sorted before comparing.
        Assert.Equal(["/b", "/docs/a"], entries.Select(e => (string)e!["path"]!).Order());
        // On the UI socket a single path is removed with the singular message, unlike the
        // extension's plural removePreCachePaths.
        AssertOk(await svc.SendAsync("removePreCachePath", new { path = "docs/a" }), "booleanResponse");
        entries = AssertOk(await svc.SendAsync("getPreCacheStatus"), "getPreCacheStatusResponse")["entries"]!.AsArray();
        Assert.Equal("/b", (string?)Assert.Single(entries)!["path"]);
    }

    [Fact]
    public async Task CacheAndTransferSettingsAreStored()
    {
        await using var svc = await ServiceUnderTest.StartAsync();
        await svc.SignInAsync();
        var location = Path.Combine(svc.Dir, "OtherCache");

        AssertOk(await svc.SendAsync("setDiskCacheSize", new { sizeGB = 20 }), "booleanResponse");
        // A size of 0.001 GB is refused with SetCacheSizeFailed, and the 20 GB set before is kept,
        // as the read-back below shows.
        AssertError(await svc.SendAsync("setDiskCacheSize", new { sizeGB = 0.001 }), ErrorCode.SetCacheSizeFailed);
        AssertOk(await svc.SendAsync("setDiskCacheLocation", new { path = location }), "booleanResponse");
        var status = AssertOk(await svc.SendAsync("getCacheStatus"), "getCacheStatusResponse");
        Assert.Equal((location, 20.0), ((string?)status["path"], (double)status["sizeLimitGB"]!));

        AssertOk(await svc.SendAsync("setMaxUploadMegabitsPerSecond", new { limitMbps = 100 }), "booleanResponse");
        AssertOk(await svc.SendAsync("setMaxDownloadMegabitsPerSecond", new { limitMbps = 50 }), "booleanResponse");
        // The transfer limits are read straight from the service's app config rather than through
        // a message.
        Assert.Equal((100, 50), (svc.Start.AppConfig.TryGetConfigValueAsInt(Settings.MaxUploadMegabitsPerSecond),
            svc.Start.AppConfig.TryGetConfigValueAsInt(Settings.MaxDownloadMegabitsPerSecond)));
        // Sending a null limit removes the stored download limit, so the config lookup then
        // returns null.
        AssertOk(await svc.SendAsync("setMaxDownloadMegabitsPerSecond", new { limitMbps = (int?)null }), "booleanResponse");
        Assert.Null(svc.Start.AppConfig.TryGetConfigValueAsInt(Settings.MaxDownloadMegabitsPerSecond));
    }

    [Fact]
    public async Task ProxyIsCheckedAgainstTheFrameApiAndCleared()
    {
        await using var svc = await ServiceUnderTest.StartAsync();
        // Port 0 lets the OS choose a free port, read back from LocalEndpoint below.
        using var proxy = new TcpListener(IPAddress.Loopback, 0);
        proxy.Start();
        // A one-shot proxy: it accepts a single connection, keeps its request line and answers 200
        // with an empty body.
        var proxied = Task.Run(async () =>
        {
            using var client = await proxy.AcceptTcpClientAsync();
            var stream = client.GetStream();
            var requestLine = new StreamReader(stream).ReadLine();
            await stream.WriteAsync("HTTP/1.1 200 OK\r\nContent-Length: 0\r\n\r\n"u8.ToArray());
            return requestLine;
        });

        var port = ((IPEndPoint)proxy.LocalEndpoint).Port;
        AssertOk(await svc.SendAsync("setProxySettings", new { url = $"http://127.0.0.1:{port}", username = "u", password = "p" }), "booleanResponse");
        // The service checks the proxy by sending a HEAD request for the Frame URL through it; a
        // proxied request line carries the absolute URL, so it starts with "HEAD " and the base
        // URL.
        Assert.StartsWith($"HEAD {svc.Frame.BaseUrl}", await proxied);
        proxy.Stop();
        // With the listener stopped, the same settings now fail the check and are refused with
        // SetProxySettingsFailed.
        AssertError(await svc.SendAsync("setProxySettings", new { url = $"http://127.0.0.1:{port}", username = "u", password = "p" }), ErrorCode.SetProxySettingsFailed);
        AssertOk(await svc.SendAsync("clearProxySettings"), "booleanResponse");
    }

    [Fact]
    public async Task UnknownTypeAndMalformedBodyStillGetAReply()
    {
        await using var svc = await ServiceUnderTest.StartAsync();

        // An unknown message type still gets a reply, with UnhandledException as its code.
        AssertError(await svc.SendAsync("noSuchType"), ErrorCode.UnhandledException);
        // A body without projectId does not bind to the request and is refused with
        // InvalidRequest.
        AssertError(await svc.SendAsync("getStatus", new { accountId = "a" }), ErrorCode.InvalidRequest);
        // After both failures the same connection still answers a ping.
        AssertOk(await svc.SendAsync("ping"), "booleanResponse");
    }

    [Fact]
    public async Task ExpiredSessionIsRefreshedThroughTheRefreshAuthSessionPush()
    {
        await using var svc = await ServiceUnderTest.StartAsync();
        // A second connection, so the waiting request and the new setAuthSession travel on
        // different sockets.
        await using var waiting = await svc.ConnectAsync();
        // A session that expired a minute ago is accepted, but it forces a refresh on the next job
        // that needs it.
        AssertOk(await svc.SendAsync("setAuthSession", ServiceUnderTest.Session(TimeSpan.FromMinutes(-1))), "booleanResponse");
        // RunContinuationsAsynchronously keeps the awaiting test code from running inline inside
        // the client's push callback.
        var pushed = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

        // The request waits for the refresh on its own connection; the new session comes in on another.
        var cacheStatus = waiting.SendAsync("getCacheStatus", "{}", svc.Timeout, push => pushed.TrySetResult(push.type));
        Assert.Equal("refreshAuthSession", await pushed.Task.WaitAsync(svc.Timeout));
        AssertOk(await svc.SendAsync("setAuthSession", ServiceUnderTest.Session(TimeSpan.FromHours(1))), "booleanResponse");
        // The held getCacheStatus request completes only after a fresh session arrives on the
        // other connection.
        AssertOk(await cacheStatus, "getCacheStatusResponse");
    }

    [Fact]
    public async Task UploadingDriveBlocksPowerSaveUntilIdle()
    {
        // Shortens the power-save notifier's poll interval to 100 ms so the block and unblock
        // pushes arrive within the timeout.
        await using var svc = await ServiceUnderTest.StartAsync(new FastPowerSavePolling());
        // A separate connection that receives the pushes from the service.
        await using var ui = await svc.ConnectAsync();
        await svc.SignInAsync();
        AssertOk(await svc.SendAsync("mount", svc.Drive), "booleanResponse");
        // The cast to Drive exposes FileMetadata and the volume's lifetime scope, so the test can
        // write a file without going through the mount.
        var drive = (Drive)svc.Start.Server.App.Services.GetRequiredService<IDriveRepository>().GetDrive(svc.Frame.AccountId, svc.Frame.ProjectId);

        var (_, node, handle) = await drive.FileMetadata.TryCreateFileAsync("busy.bin");
        using (var pointer = CancellablePointer.From(new byte[4096].AsMemory()))
        {
            // Writing 4096 bytes into the open file makes the drive busy, which the notifier
            // reports as a blockPowerSave push.
            await drive.VolumeLifetimeScope.Resolve<IFileWriter>().WriteAsync(handle!, node!, pointer, 0, 4096);
        }
        Assert.Equal("blockPowerSave", (await ui.ReceiveAsync(svc.Timeout)).type);
        // Closing the handle lets the drive go idle, after which unblockPowerSave is pushed.
        await handle!.CloseAsync();
        Assert.Equal("unblockPowerSave", (await ui.ReceiveAsync(svc.Timeout)).type);
    }

    [Fact]
    public async Task LanleriofsServesTheMountedShareUntilItsParentExits()
    {
        var dir = Directory.CreateTempSubdirectory("lanleriofs-").FullName;
        // A random six-digit project name keeps this run's mount record and mount point apart from
        // others.
        var project = "Svc" + Random.Shared.Next(100000, 999999);
        await using var frame = await FrameStandIn.StartAsync(0, new StandInOptions { ProjectName = project });
        frame.Store.AddFile(frame.RootAssetId, "seeded.txt", "seeded"u8.ToArray());
        // A long-running sleep serves as the parent whose exit should end the service.
        using var parent = System.Diagnostics.Process.Start("sleep", "120");
        // 32 random bytes, Base64-encoded, used as the socket key; the service reads it from its
        // standard input.
        var key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;   // the program from its own output folder
        // The program is taken from the same configuration folder as this test assembly's own
        // output.
        var start = new System.Diagnostics.ProcessStartInfo(DriveHarness.Repo($"lanleriofs/bin/{configuration}/net10.0/lanleriofs")) { RedirectStandardInput = true };
        start.Environment["PARENT_PROCESS_ID"] = parent.Id.ToString();
        start.Environment["SOCKET_PATH"] = Path.Combine(dir, "ui.sock");
        start.Environment["FRAME_API_URL"] = start.Environment["FRAME_WEB_URL"] = frame.BaseUrl;
        start.Environment["XDG_DATA_HOME"] = dir;
        start.Environment["LANLERIO_MOUNT_STATE"] = Path.Combine(dir, "mounts");
        // Putting stubs/mount first on PATH makes the service's mount commands resolve to the stub
        // scripts.
        start.Environment["PATH"] = DriveHarness.Repo("stubs/mount") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
        // Binding under a ".old" name and then moving the file leaves a socket file with no
        // listener at SOCKET_PATH; the service has to start despite it for the connect below to
        // succeed.
        using (var crashed = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified))
        {
            crashed.Bind(new UnixDomainSocketEndPoint(start.Environment["SOCKET_PATH"] + ".old"));
            File.Move(start.Environment["SOCKET_PATH"] + ".old", start.Environment["SOCKET_PATH"]!);   // a socket file nobody serves, as a crash leaves it
        }
        using var service = System.Diagnostics.Process.Start(start)!;
        await service.StandardInput.WriteLineAsync(key);

        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        // Connection attempts are retried until the service listens, bounded by the 60-second
        // token.
        await using (var ui = await ServiceUnderTest.ConnectWhenListeningAsync(start.Environment["SOCKET_PATH"]!, key, timeout.Token))
        {
            AssertOk(await ui.SendAsync("setAuthSession", JsonSerializer.Serialize(ServiceUnderTest.Session(TimeSpan.FromHours(1))), timeout.Token), "booleanResponse");
            AssertOk(await ui.SendAsync("mount", JsonSerializer.Serialize(new { accountId = frame.AccountId, projectId = frame.ProjectId }), timeout.Token), "booleanResponse");
        }

        var url = File.ReadAllText(Path.Combine(dir, "mounts", "_media_" + project)).Trim();   // recorded for /media/<project>: //guest@127.0.0.1:PORT/SHARE
        var smbclient = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("smbclient",
            [$"//127.0.0.1/{Uri.UnescapeDataString(url[(url.LastIndexOf('/') + 1)..])}", "-p", url.Split(':', '/')[^2], "-N", "-c", "ls"])
            { RedirectStandardOutput = true })!;
        var listing = await smbclient.StandardOutput.ReadToEndAsync(timeout.Token);
        Assert.Contains("seeded.txt", listing);

        // Killing the parent should make the service shut down on its own with exit code 0.
        parent.Kill();
        await service.WaitForExitAsync(timeout.Token);
        Assert.Equal(0, service.ExitCode);
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// On failure the whole reply body is shown as the assertion message; on success the body is
    /// returned for further checks.
    /// </summary>
    private static JsonNode AssertOk(IpcMessage reply, string type)
    {
        Assert.True((bool?)reply.body["ok"] == true, reply.body.ToJsonString());
        Assert.Equal(type, reply.type);
        return reply.body;
    }

    /// <summary>
    /// The numeric code and its reason text are compared as one tuple.
    /// </summary>
    private static void AssertError(IpcMessage reply, ErrorCode code)
    {
        Assert.False((bool?)reply.body["ok"]);
        Assert.Equal(((int)code, code.Reason()), ((int)reply.body["code"]!, (string?)reply.body["reason"]));
    }

    /// <summary>
    /// Registers PowerSaveBlockerNotifier as a single instance with a 100 ms pollInterval;
    /// StartAsync passes such modules to ServiceStart.Create.
    /// </summary>
    private sealed class FastPowerSavePolling : Module
    {
        protected override void Load(ContainerBuilder builder) =>
            builder.RegisterType<PowerSaveBlockerNotifier>().WithParameter("pollInterval", (TimeSpan?)TimeSpan.FromMilliseconds(100)).SingleInstance();
    }
}

/// <summary>
/// Turns off parallel runs for the ServiceTests collection.
/// </summary>
[CollectionDefinition(nameof(ServiceTests), DisableParallelization = true)]
public sealed class ServiceTestsCollection;

/// <summary>One service (ServiceStart as lanleriofs runs it, own folders and socket) over its own Frame stand-in project.</summary>
internal sealed class ServiceUnderTest : IAsyncDisposable
{
    /// <summary>
    /// A fresh temp folder per instance holds the data, cache, socket and mount records, and is
    /// deleted in DisposeAsync.
    /// </summary>
    public string Dir { get; } = Directory.CreateTempSubdirectory("service-").FullName;
    public FrameStandIn Frame { get; private set; } = null!;
    public ServiceStart Start { get; private set; } = null!;
    /// <summary>
    /// An anonymous object that serializes to the accountId/projectId body that drive messages
    /// take.
    /// </summary>
    public object Drive => new { accountId = Frame.AccountId, projectId = Frame.ProjectId };
    public string MountPoint => "/media/" + _project;
    public CancellationToken Timeout => _timeout.Token;
    /// <summary>
    /// One 90-second deadline shared by every send, connect and wait of this instance.
    /// </summary>
    private readonly CancellationTokenSource _timeout = new(TimeSpan.FromSeconds(90));
    private readonly string _key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
    private readonly string _project = "Svc" + Random.Shared.Next(100000, 999999);
    private Task _running = Task.CompletedTask;
    private IpcClient? _client;

    public static async Task<ServiceUnderTest> StartAsync(params Module[] modules)
    {
        var svc = new ServiceUnderTest();
        DriveHarness.UseMountStandIns(Path.Combine(svc.Dir, "mounts"));
        svc.Frame = await FrameStandIn.StartAsync(0, new StandInOptions { ProjectName = svc._project });
        var env = new TestEnv
        {
            ["PARENT_PROCESS_ID"] = Environment.ProcessId.ToString(), ["SOCKET_PATH"] = Path.Combine(svc.Dir, "ui.sock"),
            ["FRAME_API_URL"] = svc.Frame.BaseUrl, ["FRAME_WEB_URL"] = svc.Frame.BaseUrl,
        };
        // PARENT_PROCESS_ID is the test process itself, so the service keeps running until
        // DisposeAsync stops it.
        svc.Start = ServiceStart.Create(svc._key, svc.Dir, new LinuxMountPointLocation(), new SmbDriveServiceConfiguration(), modules, environment: env);
        svc._running = svc.Start.RunAsync();
        svc._client = await svc.ConnectAsync();
        return svc;
    }

    /// <summary>
    /// Each call opens a new client on the service's socket, retrying until it listens.
    /// </summary>
    public Task<IpcClient> ConnectAsync() => ConnectWhenListeningAsync(Start.AppConfig.SocketPath, _key, Timeout);

    /// <summary>
    /// A null body is sent as "{}", never as "null".
    /// </summary>
    public Task<IpcMessage> SendAsync(string type, object? body = null) =>
        _client!.SendAsync(type, JsonSerializer.Serialize(body ?? new { }), Timeout);

    /// <summary>
    /// Signs in with a session valid for an hour; the reply is not checked.
    /// </summary>
    public Task SignInAsync() => SendAsync("setAuthSession", Session(TimeSpan.FromHours(1)));

    /// <summary>A message to the extension handler as Server's container builds it (its socket runs on macOS/Windows only).</summary>
    public Task<IpcMessage> ExtensionAsync(string type, object? body = null) =>
        Start.Server.App.Services.GetRequiredService<ILifetimeScope>().ResolveNamed<IMessageHandler>("Ext")
            .HandleMessage(new IpcMessage { id = Guid.NewGuid().ToString(), type = type, body = JsonSerializer.SerializeToNode(body ?? new { })! });

    /// <summary>
    /// Token values are fixed; only the expiry varies, and a negative expiresIn gives a session
    /// that has already expired.
    /// </summary>
    public static object Session(TimeSpan expiresIn) => new
    {
        accessToken = "a", refreshToken = "r", userId = "u",
        lastRefreshedAtEpochSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        expiresAtEpochSeconds = DateTimeOffset.UtcNow.Add(expiresIn).ToUnixTimeSeconds(),
    };

    public static async Task<IpcClient> ConnectWhenListeningAsync(string socketPath, string key, CancellationToken token)
    {
        // Retries every 50 ms while the connect throws SocketException; once the token is
        // cancelled, Task.Delay throws and the loop ends.
        while (true)
        {
            try
            {
                return await IpcClient.ConnectAsync(socketPath, key, token);
            }
            catch (SocketException)
            {
                await Task.Delay(50, token);
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_client != null) await _client.DisposeAsync();
        await Start.Server.App.StopAsync();   // as when the parent exits: the run ends, then the start is disposed
        await _running;
        await Start.DisposeAsync();
        await Frame.DisposeAsync();
        _timeout.Dispose();
        Directory.Delete(Dir, true);
    }
}
