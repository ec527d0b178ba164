using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Auth;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using ConfigurationSupport;
using DateTimeSupport;
using DiskSupport;
using FileSystemDataGateway;
using FileSystemDataGateway.Drives;
using FileSystemDataGateway.FileHandles;
using FileSystemDataGateway.Metadata;
using FileSystemDataGateway.Metadata.Cache;
using FileSystemSupport;
using FrameApiStandIn;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Prelude;
using Xunit;

namespace Tests.Gateway;

/// <summary>
/// One drive's 013 services as the program wires them (global scope + a drive scope from
/// AddDriveScopedFrameFileSystemServices), over the Frame stand-in; no volume is mounted.
/// </summary>
public sealed class GatewayDriveFixture : IAsyncLifetime
{
    private readonly string _dir = Directory.CreateTempSubdirectory("gateway-tests-").FullName;
    private IContainer _container = null!;

    public FrameStandIn Frame { get; private set; } = null!;
    public ILifetimeScope Drive { get; private set; } = null!;
    public IFileSystem FileSystem => Drive.Resolve<IFileSystem>();

    public async Task InitializeAsync()
    {
        Frame = await FrameStandIn.StartAsync(0, new StandInOptions { Token = "test-token" });
        var env = new Env();
        env.SetEnv(Settings.ParentProcessId, "1");
        env.SetEnv(Settings.SocketPath, Path.Combine(_dir, "s.sock"));
        env.SetEnv(Settings.FrameApiUrl, Frame.BaseUrl);
        env.SetEnv(Settings.FrameWebUrl, Frame.BaseUrl);
        var settings = new SettingsProvider(_dir, NullLogger.Instance, SystemTimeSource.Instance, env);
        var appConfig = new AppConfigFactory(settings, env, Path.Combine(_dir, "state"), Path.Combine(_dir, "logs"), Path.Combine(_dir, "cache"), "key").Build() with
        {
            FrameCdnUrlRegex = new Regex(@"^http://127\.0\.0\.1:\d+/cdn/"),
        };
        var auth = new AuthSessionRepository(new NullSessionRefreshNotifier(), SystemTimeSource.Instance, NullLogger<AuthSessionRepository>.Instance);
        auth.SetAuthSession(new AuthSession
        {
            AccessToken = "test-token", RefreshToken = "r", UserId = "u",
            LastRefreshedAtEpochSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ExpiresAtEpochSeconds = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds(),
        });

        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton(appConfig);
        services.AddSingleton<IDiskOperations>(DiskOperations.Instance);
        services.AddSingleton<ITimeSource>(SystemTimeSource.Instance);
        services.AddSingleton<IEnvironmentDictionary>(env);
        services.AddSingleton<IAuthSessionRepository>(auth);
        services.AddGlobalFileSystemDataGatewayService();
        var builder = new ContainerBuilder();
        builder.Populate(services);
        builder.AddGlobalScopedFrameFileSystemServices(appConfig);
        builder.RegisterType<LinuxMountPointLocation>().As<IMountPointLocation>();
        _container = builder.Build();

        var driveConfig = new DriveConfig
        {
            AccountId = Frame.AccountId, ProjectId = Frame.ProjectId, RootAssetId = Frame.RootAssetId,
            MountPointName = "gateway", IsWindowsCompatabilityEnabled = false,
        };
        Drive = _container.BeginLifetimeScope(b => b.AddDriveScopedFrameFileSystemServices(driveConfig));
    }

    public async Task DisposeAsync()
    {
        await Drive.DisposeAsync();
        await _container.DisposeAsync();
        await Frame.DisposeAsync();
        try { Directory.Delete(_dir, recursive: true); } catch (IOException) { }
    }

    /// <summary>Polls until <paramref name="condition"/> holds (persists and uploads run in the background).</summary>
    public static async Task EventuallyAsync(Func<bool> condition, string what)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out waiting for " + what);
            await Task.Delay(50);
        }
    }

    private sealed class Env : IEnvironmentDictionary
    {
        private readonly Dictionary<string, string> _values = new();
        public void SetEnv(Setting setting, string value) => _values[setting.Name] = value;
        public string? GetEnv(Setting setting) => _values.GetValueOrDefault(setting.Name);
    }
}

public class GatewayDriveTests(GatewayDriveFixture fx) : IClassFixture<GatewayDriveFixture>
{
    [Fact]
    public async Task WrittenBytes_AreReadBackFromTheWriteBuffer_AndUploadedOnLastClose()
    {
        var (result, node, handle) = await fx.FileSystem.TryCreateFileAsync("written.bin");
        Assert.Equal(MetadataOperationResult.Success, result);
        var first = Encoding.ASCII.GetBytes("hello gateway ");
        var second = Encoding.ASCII.GetBytes("and its write buffer");

        node = (await WriteAsync(handle!, node!, first, 0)).FileNode;
        node = (await WriteAsync(handle!, node, second, (ulong)first.Length)).FileNode;
        var expected = first.Concat(second).ToArray();
        Assert.Equal((ulong)expected.Length, node.FileSize);

        var readBack = new byte[expected.Length + 8];
        using (var pointer = CancellablePointer.From(readBack.AsMemory()))
        {
            var read = await fx.FileSystem.ReadAsync(handle!, 0, (ulong)readBack.Length, pointer);
            Assert.Equal(ReadStatus.Success, read.Status);
            Assert.Equal(expected.Length, read.BytesTransferred);
        }
        Assert.Equal(expected, readBack[..expected.Length]);

        // Shrink, then write past the end: the gap reads as zeros.
        node = (await fx.FileSystem.TruncateAsync(handle!, node, 5)).FileNode;
        node = (await WriteAsync(handle!, node, "!!"u8.ToArray(), 8)).FileNode;
        expected = [.. "hello"u8, 0, 0, 0, .. "!!"u8];
        Assert.Equal((ulong)expected.Length, node.FileSize);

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
        var pending = (PendingOperations)fx.Drive.Resolve<IPendingOperations>();

        var moving = await IdentityOfAsync("incoming/new.txt");
        pending.PauseProcessingForTests();
        await fx.FileSystem.DeleteAsync("target.txt");
        await Task.Delay(300); // the delete is ready to persist after 100 ms, and waits on the pause
        Assert.Equal(MetadataOperationResult.Success, await fx.FileSystem.RenameAsync("incoming/new.txt", "target.txt"));

        // Listings show the pending state: the renamed file in place of the deleted one.
        Assert.Equal(moving, await IdentityOfAsync("target.txt"));
        Assert.Empty(await fx.FileSystem.ListDirectoryChildrenAsync(await IdentityOfAsync("incoming")));

        pending.ResumeProcessingForTests();
        await GatewayDriveFixture.EventuallyAsync(() => pending.Count == 0, "the pending operations to persist");

        var stackId = store.FindId("target.txt")!;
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
        var cache = fx.Drive.Resolve<IMetadataReadCache>();
        var fetcher = fx.Drive.Resolve<IAssetFetcher>();

        var children = await fetcher.ListDirectoryChildrenAsync(folderId, CancellationToken.None);
        Assert.Equal("doomed.txt", Assert.Single(children)[0].Name);
        Assert.True(cache.TryGetEdges(folderId, "doomed.txt", out var edges));
        Assert.Equal(fileId, Assert.Single(edges).Id);
        Assert.IsType<VersionStackResult.Found>(await fetcher.TryGetVersionStackAsync(fileId, CancellationToken.None));
        Assert.IsType<VersionStackResult.Found>(await fetcher.TryGetVersionStackAsync(fx.Frame.RootAssetId, CancellationToken.None));

        store.Delete(fileId);
        Assert.Contains(fileId, await cache.RefreshFolderAsync(folderId, CancellationToken.None));
        Assert.Empty(await fetcher.ListDirectoryChildrenAsync(folderId, CancellationToken.None));
        Assert.Empty(await fetcher.TryGetAssetsByNameAsync(folderId, "doomed.txt", CancellationToken.None));
        Assert.IsType<VersionStackResult.Deleted>(await fetcher.TryGetVersionStackAsync(fileId, CancellationToken.None));
    }

    private async Task<IFileNodeIdentity> IdentityOfAsync(string path) =>
        (await fx.FileSystem.TryGetFileNodeByPathAsync(path))!.FileNodeIdentity;

    private async Task<WriteResult> WriteAsync(IHardFileHandle handle, FileNode node, byte[] bytes, ulong offset)
    {
        using var pointer = CancellablePointer.From(bytes.AsMemory());
        var result = await fx.FileSystem.WriteAsync(handle, node, pointer, offset, bytes.Length);
        Assert.Equal(WriteStatus.Success, result.Status);
        return result;
    }
}
