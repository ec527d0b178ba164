using System.Runtime.CompilerServices;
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
using Microsoft.Extensions.DependencyInjection;
using Prelude;
using ServiceApi;
using Xunit;

namespace Tests;

/// <summary>
/// The service's FileSystemDataGateway wiring over the Frame stand-in: global scope (AddGlobalFileSystemDataGatewayService +
/// ServiceApi's GlobalServicesModule), drives mounted through DriveRepository into a drive scope from
/// <see cref="DriveServices"/>, as ServiceApi's setAuthSession/mount handlers run them. By default the drive scope is
/// AddDriveScopedFrameFileSystemServices and the volume a folder (no OS mount here); without <paramref name="mount"/>
/// the drive scope is only begun (no volume, no synchronization). <see cref="RestartAsync"/> quits and starts again
/// on the same folders.
/// </summary>
public class DriveHarness(bool mount = true) : StandInHarness
{
    /// <summary>
    /// Rebuilt by every BootAsync; RestartAsync disposes the old container first, so
    /// Global&lt;T&gt; resolves from the current one.
    /// </summary>
    private IContainer _container = null!;

    public Drive Drive { get; private set; } = null!;
    public ILifetimeScope Scope { get; private set; } = null!;
    public IFileSystem Fs => Scope.Resolve<IFileSystem>();
    public T Global<T>() where T : notnull => _container.Resolve<T>();
    /// <summary>Extra drive-scope registrations (test timings) for the default drive scope.</summary>
    public Action<ContainerBuilder>? DriveScope { get; init; }
    protected IDriveServiceConfiguration? DriveServices { get; init; }

    public static async Task<DriveHarness> StartAsync(Action<ContainerBuilder>? driveScope = null, Func<AppConfig, AppConfig>? config = null)
    {
        var harness = new DriveHarness { DriveScope = driveScope, Config = config };
        await harness.InitializeAsync();
        return harness;
    }

    protected override async Task BootAsync()
    {
        await base.BootAsync();
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton(AppConfig);
        services.AddSingleton<IDiskOperations>(DiskOperations.Instance);
        services.AddSingleton<ITimeSource>(SystemTimeSource.Instance);
        services.AddSingleton<IEnvironmentDictionary>(Env);
        services.AddSingleton<IAuthSessionRepository>(Auth);
        services.AddSingleton<ICommandRunner, CommandRunner>();
        services.AddGlobalFileSystemDataGatewayService();
        var builder = new ContainerBuilder();
        builder.Populate(services);
        // Without DriveServices, each mounted drive gets a FolderDriveConfiguration rooted at
        // Dir/mnt, so a drive whose MountPointName is "d" appears as the folder Dir/mnt/d.
        builder.RegisterModule(new GlobalServicesModule(AppConfig, new LinuxMountPointLocation(), DriveServices ?? new FolderDriveConfiguration(Path.Combine(Dir, "mnt"), DriveScope)));
        _container = builder.Build();

        // ServiceApi's setAuthSession, then mount.
        Global<IL1CacheOrchestrator>().OnAuthenticated();
        await MountAsync();
    }

    /// <summary>ServiceApi's mount: config from Frame, DriveRepository.MountDriveAsync, cache orchestrator, upload resume.</summary>
    public async Task MountAsync()
    {
        var config = await Global<IDriveConfigFactory>().GetDriveConfigAsync(Frame.AccountId, Frame.ProjectId);
        // Unmounted: the drive scope is a child of the container, begun here with no Drive, volume
        // or upload resume, and DisposeAsync disposes it itself.
        if (!mount)
        {
            Scope = _container.BeginLifetimeScope(b => b.AddDriveScopedFrameFileSystemServices(config));
            return;
        }
        // The concrete Drive is needed for VolumeLifetimeScope and StartUploadResume; the cast
        // throws if the repository returns another type.
        Drive = (Drive)await Global<IDriveRepository>().MountDriveAsync(config);
        Scope = Drive.VolumeLifetimeScope;
        // Same order as the service's mount: the cache orchestrator hears of the drive after
        // MountDriveAsync, then upload resume starts.
        Global<IL1CacheOrchestrator>().OnDriveMounted();
        Drive.StartUploadResume();
    }

    public Task UnmountAsync() => Global<IDriveRepository>().DeactivateDriveAsync(Frame.AccountId, Frame.ProjectId);

    /// <summary>Quits (drives deactivated, container disposed) and starts again on the same folders and Frame.</summary>
    public async Task RestartAsync()
    {
        await _container.DisposeAsync();
        // Frame and Dir are kept, but BootAsync makes a new Env, AppConfig and auth session and
        // sets the token back to "test-token", so a token set with SetToken before the restart is
        // lost.
        await BootAsync();
    }

    public override async ValueTask DisposeAsync()
    {
        // With a mount, Scope is the drive's VolumeLifetimeScope and is not disposed here; only
        // the scope begun without a mount is.
        if (!mount) await Scope.DisposeAsync();
        await _container.DisposeAsync();
        await base.DisposeAsync();
    }

    /// <summary>Polls until <paramref name="condition"/> holds (persists, uploads and caching run in the background).</summary>
    public static async Task EventuallyAsync(Func<bool> condition, string what, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        // The condition is checked before the deadline, so one that already holds passes even with
        // seconds = 0; the default 30 s at 50 ms per poll is about 600 checks.
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out waiting for " + what);
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// Fails the test with the path instead of returning null.
    /// </summary>
    public async Task<FileNode> NodeAsync(string path) =>
        await Fs.TryGetFileNodeByPathAsync(path) ?? throw new Xunit.Sdk.XunitException("no file node at " + path);

    /// <summary>The node once its content key is known (chunks are written to the disk cache only with a key).</summary>
    public async Task<FileNode> CacheableNodeAsync(string path)
    {
        var node = await NodeAsync(path);
        var keys = Scope.Resolve<IFileNodeIdentityEncryptionKeyRepository>();
        // Waits up to EventuallyAsync's default 30 s.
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
            // The array is cut to BytesTransferred, so it can be shorter than length: a request
            // for 100 bytes that transferred 50 returns 50.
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
        // Returns the node the write reports, not the one passed in.
        return result.FileNode;
    }

    /// <summary>A path in the repository, found from this file's place in the tree.</summary>
    public static string Repo(string relativePath) => Path.GetFullPath(Path.Combine(Here(), "../..", relativePath));

    /// <summary>
    /// CallerFilePath is filled at compile time with this file's path, so Repo works only while the
    /// source tree sits where it was built; "../.." from tests/Common is the repository root, so
    /// Repo("stubs/mount") is &lt;root&gt;/stubs/mount.
    /// </summary>
    private static string Here([CallerFilePath] string thisFile = "") => Path.GetDirectoryName(thisFile)!;

    /// <summary>
    /// Puts stubs/mount (the mount_smbfs and umount stand-ins) first on PATH, once, recording mounts in
    /// <paramref name="state"/>; process-wide, so tests mounting through them must not run at the same time.
    /// </summary>
    public static void UseMountStandIns(string state)
    {
        Environment.SetEnvironmentVariable("LANLERIO_MOUNT_STATE", state);
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        // Exact string match against each PATH entry.
        if (!path.Split(Path.PathSeparator).Contains(Repo("stubs/mount")))
        {
            Environment.SetEnvironmentVariable("PATH", Repo("stubs/mount") + Path.PathSeparator + path);
        }
    }

    private sealed class FolderDriveConfiguration(string mountRoot, Action<ContainerBuilder>? extra) : IDriveServiceConfiguration
    {
        public void Configure(DriveConfig driveConfig, ContainerBuilder builder)
        {
            builder.AddDriveScopedFrameFileSystemServices(driveConfig);
            // One FolderVolume per drive scope, at mountRoot joined with the drive's
            // MountPointName.
            builder.Register(_ => new FolderVolume(Path.Combine(mountRoot, driveConfig.MountPointName))).As<IVolume>().SingleInstance();
            // Runs last, so a test's registrations override the defaults above: Autofac resolves
            // the last registration of a service.
            extra?.Invoke(builder);
        }
    }

    /// <summary>The host's volume (SMB/WinFsp mount) is out of reach here: mounting makes a folder.</summary>
    private sealed class FolderVolume(string mountPoint) : IVolume
    {
        public string MountPoint => mountPoint;
        public MountStatus Status { get; private set; }
        /// <summary>
        /// The timeout is ignored and the folder is made if missing; unmounting leaves the folder
        /// and its files in place.
        /// </summary>
        public Task MountAsync(TimeSpan? timeout = null) { Directory.CreateDirectory(mountPoint); Status = MountStatus.Mounted; return Task.CompletedTask; }
        public Task UnmountAsync(TimeSpan? timeout = null) { Status = MountStatus.Unmounted; return Task.CompletedTask; }
    }
}
