using System.Text.RegularExpressions;
using Auth;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using ConfigurationSupport;
using DateTimeSupport;
using DiskSupport;
using FileSystemDataGateway;
using FileSystemDataGateway.Chunks.DiskCache;
using FileSystemDataGateway.Drives;
using FileSystemDataGateway.Encryption;
using FileSystemDataGateway.FileHandles;
using FileSystemSupport;
using FrameApiStandIn;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Prelude;
using Xunit;

namespace Tests.GatewayJobs;

/// <summary>
/// The service's 013 wiring over the Frame stand-in: global scope (AddGlobalFileSystemDataGatewayService +
/// AddGlobalScopedFrameFileSystemServices), drives mounted through DriveRepository into a drive scope from
/// AddDriveScopedFrameFileSystemServices, as 020's setAuthSession/mount handlers run them. The volume is a folder
/// (no OS mount here). <see cref="RestartAsync"/> quits and starts again on the same folders.
/// </summary>
public sealed class DriveHarness : IAsyncDisposable
{
    private readonly Action<ContainerBuilder>? _driveScope;
    private readonly Func<AppConfig, AppConfig>? _config;
    private IContainer _container = null!;

    public string Dir { get; } = Directory.CreateTempSubdirectory("gatewayjobs-").FullName;
    public FrameStandIn Frame { get; private set; } = null!;
    public Drive Drive { get; private set; } = null!;
    public AppConfig AppConfig { get; private set; } = null!;
    public ILifetimeScope Scope => Drive.VolumeLifetimeScope;
    public IFileSystem Fs => Scope.Resolve<IFileSystem>();
    public T Global<T>() where T : notnull => _container.Resolve<T>();

    private DriveHarness(Action<ContainerBuilder>? driveScope, Func<AppConfig, AppConfig>? config) =>
        (_driveScope, _config) = (driveScope, config);

    /// <param name="driveScope">extra drive-scope registrations (test timings)</param>
    /// <param name="config">changes to the app config (e.g. an unreachable websocket)</param>
    public static async Task<DriveHarness> StartAsync(Action<ContainerBuilder>? driveScope = null, Func<AppConfig, AppConfig>? config = null)
    {
        var harness = new DriveHarness(driveScope, config);
        harness.Frame = await FrameStandIn.StartAsync(0, new StandInOptions { Token = "test-token" });
        await harness.BootAsync();
        return harness;
    }

    private async Task BootAsync()
    {
        var env = new Env();
        env.SetEnv(Settings.ParentProcessId, "1");
        env.SetEnv(Settings.SocketPath, Path.Combine(Dir, "s.sock"));
        env.SetEnv(Settings.FrameApiUrl, Frame.BaseUrl);
        env.SetEnv(Settings.FrameWebUrl, Frame.BaseUrl);
        var settings = new SettingsProvider(Dir, NullLogger.Instance, SystemTimeSource.Instance, env);
        AppConfig = new AppConfigFactory(settings, env, Path.Combine(Dir, "state"), Path.Combine(Dir, "logs"), Path.Combine(Dir, "cache"), "key").Build() with
        {
            FrameCdnUrlRegex = new Regex(@"^http://127\.0\.0\.1:\d+/cdn/"),
        };
        AppConfig = _config?.Invoke(AppConfig) ?? AppConfig;
        var auth = new AuthSessionRepository(new NullSessionRefreshNotifier(), SystemTimeSource.Instance, NullLogger<AuthSessionRepository>.Instance);

        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton(AppConfig);
        services.AddSingleton<IDiskOperations>(DiskOperations.Instance);
        services.AddSingleton<ITimeSource>(SystemTimeSource.Instance);
        services.AddSingleton<IEnvironmentDictionary>(env);
        services.AddSingleton<IAuthSessionRepository>(auth);
        services.AddGlobalFileSystemDataGatewayService();
        var builder = new ContainerBuilder();
        builder.Populate(services);
        builder.AddGlobalScopedFrameFileSystemServices(AppConfig);
        builder.RegisterType<LinuxMountPointLocation>().As<IMountPointLocation>();
        builder.RegisterInstance(new FolderDriveConfiguration(Path.Combine(Dir, "mnt"), _driveScope)).As<IDriveServiceConfiguration>();
        _container = builder.Build();

        // 020 setAuthSession, then mount.
        auth.SetAuthSession(new AuthSession
        {
            AccessToken = "test-token", RefreshToken = "r", UserId = "u",
            LastRefreshedAtEpochSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ExpiresAtEpochSeconds = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds(),
        });
        Global<IL1CacheOrchestrator>().OnAuthenticated();
        await MountAsync();
    }

    /// <summary>020's mount: config from Frame, DriveRepository.MountDriveAsync, cache orchestrator, upload resume.</summary>
    public async Task MountAsync()
    {
        var config = await Global<IDriveConfigFactory>().GetDriveConfigAsync(Frame.AccountId, Frame.ProjectId);
        Drive = (Drive)await Global<IDriveRepository>().MountDriveAsync(config);
        Global<IL1CacheOrchestrator>().OnDriveMounted();
        Drive.StartUploadResume();
    }

    public Task UnmountAsync() => Global<IDriveRepository>().DeactivateDriveAsync(Frame.AccountId, Frame.ProjectId);

    /// <summary>Quits (drives deactivated, container disposed) and starts again on the same folders and Frame.</summary>
    public async Task RestartAsync()
    {
        await _container.DisposeAsync();
        await BootAsync();
    }

    public async ValueTask DisposeAsync()
    {
        await _container.DisposeAsync();
        await Frame.DisposeAsync();
        try { Directory.Delete(Dir, recursive: true); } catch (IOException) { }
    }

    /// <summary>Polls until <paramref name="condition"/> holds (persists, uploads and caching run in the background).</summary>
    public static async Task EventuallyAsync(Func<bool> condition, string what, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out waiting for " + what);
            await Task.Delay(50);
        }
    }

    public async Task<FileNode> NodeAsync(string path) =>
        await Fs.TryGetFileNodeByPathAsync(path) ?? throw new Xunit.Sdk.XunitException("no file node at " + path);

    /// <summary>The node once its content key is known (chunks are written to the disk cache only with a key).</summary>
    public async Task<FileNode> CacheableNodeAsync(string path)
    {
        var node = await NodeAsync(path);
        var keys = Scope.Resolve<IFileNodeIdentityEncryptionKeyRepository>();
        await EventuallyAsync(() => keys.TryGetEncryptionKeyForIdentity(node.FileNodeIdentity) != null, "the content key of " + path);
        return node;
    }

    public async Task<byte[]> ReadAsync(string path, ulong offset, int length)
    {
        var node = await NodeAsync(path);
        var handle = Fs.OpenFile(node.FileNodeIdentity, path);
        var buffer = new byte[length];
        using (var pointer = CancellablePointer.From(buffer.AsMemory()))
        {
            var read = await Fs.ReadAsync(handle, offset, (ulong)length, pointer);
            Assert.Equal(ReadStatus.Success, read.Status);
            Array.Resize(ref buffer, read.BytesTransferred);
        }
        await handle.CloseAsync();
        return buffer;
    }

    public async Task<FileNode> WriteAsync(IHardFileHandle handle, FileNode node, byte[] bytes, ulong offset)
    {
        using var pointer = CancellablePointer.From(bytes.AsMemory());
        var result = await Fs.WriteAsync(handle, node, pointer, offset, bytes.Length);
        Assert.Equal(WriteStatus.Success, result.Status);
        return result.FileNode;
    }

    private sealed class FolderDriveConfiguration(string mountRoot, Action<ContainerBuilder>? extra) : IDriveServiceConfiguration
    {
        public void Configure(DriveConfig driveConfig, ContainerBuilder builder)
        {
            builder.AddDriveScopedFrameFileSystemServices(driveConfig);
            builder.Register(_ => new FolderVolume(Path.Combine(mountRoot, driveConfig.MountPointName))).As<IVolume>().SingleInstance();
            extra?.Invoke(builder);
        }
    }

    /// <summary>The host's volume (SMB/WinFsp mount) is out of reach here: mounting makes a folder.</summary>
    private sealed class FolderVolume(string mountPoint) : IVolume
    {
        public string MountPoint => mountPoint;
        public MountStatus Status { get; private set; }
        public Task MountAsync(TimeSpan? timeout = null) { Directory.CreateDirectory(mountPoint); Status = MountStatus.Mounted; return Task.CompletedTask; }
        public Task UnmountAsync(TimeSpan? timeout = null) { Status = MountStatus.Unmounted; return Task.CompletedTask; }
    }

    private sealed class Env : IEnvironmentDictionary
    {
        private readonly Dictionary<string, string> _values = new();
        public void SetEnv(Setting setting, string value) => _values[setting.Name] = value;
        public string? GetEnv(Setting setting) => _values.GetValueOrDefault(setting.Name);
    }
}
