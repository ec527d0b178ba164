using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Auth;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using ConfigurationSupport;
using DateTimeSupport;
using DiskSupport;
using FileSystemDataGateway;
using FileSystemDataGateway.Drives;
using FrameApiStandIn;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Prelude;
using SmbFileSystem;
using Xunit;

namespace Tests.Smb;

/// <summary>
/// A drive as the macOS/Linux start wires it (global 013 services, drive scope = 013 + 008's SMB volume) over the
/// Frame stand-in, mounted through 013's Drive with the stubs/mount stand-ins first on PATH; smbclient is the client.
/// </summary>
public sealed class SmbDriveFixture : IAsyncLifetime
{
    public static readonly byte[] SeededContent = "seeded by the stand-in\n"u8.ToArray();
    private readonly string _dir = Directory.CreateTempSubdirectory("smb-tests-").FullName;
    private IContainer _container = null!;

    public FrameStandIn Frame { get; private set; } = null!;
    public Drive Drive { get; private set; } = null!;
    public string Share { get; } = "SMBTEST" + Random.Shared.Next(100000, 999999);
    public string LocalDir => _dir;
    public string MountState => Path.Combine(_dir, "mounts");

    public async Task InitializeAsync()
    {
        Frame = await FrameStandIn.StartAsync(0, new StandInOptions { Token = "test-token" });
        Frame.Store.AddFile(Frame.RootAssetId, "a.txt", SeededContent);
        Frame.Store.AddFolder(Frame.RootAssetId, "docs");

        Environment.SetEnvironmentVariable("PATH", StubsDir() + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("LANLERIO_MOUNT_STATE", MountState);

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
        services.AddSingleton<ICommandRunner, CommandRunner>();
        services.AddGlobalFileSystemDataGatewayService();
        var builder = new ContainerBuilder();
        builder.Populate(services);
        builder.AddGlobalScopedFrameFileSystemServices(appConfig);
        builder.RegisterInstance(new MacOsMountPointLocation()).As<IMountPointLocation>();
        builder.RegisterInstance(new SmbDriveConfiguration()).As<IDriveServiceConfiguration>();
        _container = builder.Build();

        var driveConfig = new DriveConfig
        {
            AccountId = Frame.AccountId, ProjectId = Frame.ProjectId, RootAssetId = Frame.RootAssetId,
            MountPointName = Share, IsWindowsCompatabilityEnabled = false,
        };
        Drive = (Drive)_container.Resolve<IDrive>(new TypedParameter(typeof(DriveConfig), driveConfig));
        await Drive.InitializeAsync();
    }

    /// <summary>stubs/mount (the mount_smbfs and umount stand-ins), found from this file's place in the tree.</summary>
    private static string StubsDir([CallerFilePath] string thisFile = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(thisFile)!, "../../stubs/mount"));

    public SmbServer Server => Drive.VolumeLifetimeScope.Resolve<SmbServer>();

    /// <summary>Runs smbclient (guest) against the drive's share with the given commands, in <see cref="LocalDir"/>.</summary>
    public async Task<(int ExitCode, string Output)> SmbclientAsync(string commands)
    {
        var port = await Server.StartAsync();
        var start = new ProcessStartInfo("smbclient", ["//127.0.0.1/" + Share, "-p", port.ToString(), "-I", "127.0.0.1", "-N", "-c", commands])
        {
            RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = _dir,
        };
        using var process = Process.Start(start)!;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        var output = process.StandardOutput.ReadToEndAsync(timeout.Token);
        var error = process.StandardError.ReadToEndAsync(timeout.Token);
        await process.WaitForExitAsync(timeout.Token);
        return (process.ExitCode, await output + await error);
    }

    /// <summary>Polls until the stand-in's state satisfies <paramref name="condition"/> (uploads reach it in the background).</summary>
    public static async Task EventuallyAsync(Func<bool> condition, string what)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out waiting for " + what);
            await Task.Delay(100);
        }
    }

    public async Task DisposeAsync()
    {
        await Drive.DisposeAsync();
        await _container.DisposeAsync();
        await Frame.DisposeAsync();
        Directory.Delete(_dir, recursive: true);
    }

    /// <summary>The drive scope of the macOS/Linux start (lanleriofs' SmbDriveServiceConfiguration).</summary>
    private sealed class SmbDriveConfiguration : IDriveServiceConfiguration
    {
        public void Configure(DriveConfig driveConfig, ContainerBuilder builder)
        {
            builder.AddDriveScopedFrameFileSystemServices(driveConfig);
            var services = new ServiceCollection();
            services.AddDriveScopedMacOsSmbFileSystemServices();
            builder.Populate(services);
        }
    }

    private sealed class Env : IEnvironmentDictionary
    {
        private readonly Dictionary<string, string> _values = new();
        public void SetEnv(Setting setting, string value) => _values[setting.Name] = value;
        public string? GetEnv(Setting setting) => _values.GetValueOrDefault(setting.Name);
    }
}
