using Autofac;
using Autofac.Extensions.DependencyInjection;
using ConfigurationSupport;
using DateTimeSupport;
using DiskSupport;
using FileSystemDataGateway;
using FileSystemDataGateway.Drives;
using Logging;
using Logging.LogWriter;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using WebSupport;

namespace ServiceApi;

/// <summary>
/// The global services both starts (macOS/Linux lanleriofs, Windows fentalia) hand to <see cref="Server"/>.
/// Takes instances so that ServiceApi needs no reference to the volume projects.
/// </summary>
public sealed class GlobalServicesModule(AppConfig appConfig, IMountPointLocation mountPointLocation, IDriveServiceConfiguration driveServiceConfiguration) : Module
{
	/// <summary>
	/// Registers the instances exactly as given. Each call adds registrations, and Autofac resolves
	/// the last one.
	/// </summary>
	protected override void Load(ContainerBuilder builder)
	{
		builder.AddGlobalScopedFrameFileSystemServices(appConfig);
		builder.RegisterInstance(mountPointLocation).As<IMountPointLocation>();
		builder.RegisterInstance(driveServiceConfiguration).As<IDriveServiceConfiguration>();
	}
}

/// <summary>
/// A drive's scope in both starts: the Frame file system plus the platform's volume services (SMB or WinFsp), given by
/// the start so that ServiceApi needs no reference to the volume projects.
/// </summary>
public class DriveServiceConfiguration(Action<IServiceCollection> addVolumeServices) : IDriveServiceConfiguration
{
	public void Configure(DriveConfig driveConfig, ContainerBuilder builder)
	{
		// A fresh collection on each call keeps one drive's volume registrations out of another
		// drive's scope.
		builder.AddDriveScopedFrameFileSystemServices(driveConfig);
		var services = new ServiceCollection();
		addVolumeServices(services);
		builder.Populate(services);
	}
}

/// <summary>
/// What both starts do alike once the AES key is read and the folders are chosen:
/// settings, app config, logging, log cleaning, then the <see cref="Server"/>.
/// </summary>
public sealed class ServiceStart : IAsyncDisposable
{
	public AppConfig AppConfig { get; }
	public Server Server { get; }
	private readonly BufferedLogWriter _logWriter;

	private ServiceStart(AppConfig appConfig, Server server, BufferedLogWriter logWriter)
	{
		AppConfig = appConfig;
		Server = server;
		_logWriter = logWriter;
	}

	/// <summary>The service's own folder: settings, drive state, logs and cache live under it.</summary>
	public static string DefaultAppDir => Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
		"Lanlerio");

	/// <summary>
	/// Order matters: the config gives the log folder the writer needs, and the warning and log
	/// cleaning wait until a logger exists.
	/// </summary>
	public static ServiceStart Create(
		string aesKey,
		string userAppDir,
		IMountPointLocation mountPointLocation,
		IDriveServiceConfiguration driveServiceConfiguration,
		IEnumerable<Module>? extraModules = null,
		IProcessMonitor? processMonitor = null,
		IEnvironmentDictionary? environment = null)
	{
		environment ??= EnvironmentDictionary.Instance;
		var settings = new SettingsProvider(userAppDir, NullLogger.Instance, SystemTimeSource.Instance, environment);
		// A false result is only logged below, once logging is up. Startup goes on either way.
		var settingsLoaded = settings.TryLoadConfigFile();
		var appConfig = new AppConfigFactory(settings, environment, Path.Combine(userAppDir, "DriveState"),
			Path.Combine(userAppDir, "Logs"), Path.Combine(userAppDir, "Cache"), aesKey).Build();

		var logWriter = new BufferedLogWriter(DiskOperations.Instance, new LogConfig(appConfig.CurrentRunLogDirectoryPath), SystemTimeSource.Instance);
		var loggerProvider = new AppLoggerProvider(logWriter);
		var logger = loggerProvider.CreateLogger("Startup");
		if (!settingsLoaded)
		{
			logger.LogWarning("Settings file {SettingsFilePath} was corrupt and has been set aside", settings.SettingsFilePath);
		}
		LogCleaner.CleanOldLogDirectories(appConfig.LogDirectoryRootPath, appConfig.CurrentRunLogDirectoryPath, SystemTimeSource.Instance, logger);

		// The global module is registered before any extra modules, so an extra module can replace
		// its registrations. Null here means no service overrides.
		var server = new Server(
			appConfig,
			loggerProvider,
			null,
			[new GlobalServicesModule(appConfig, mountPointLocation, driveServiceConfiguration), .. extraModules ?? []],
			processMonitor);
		return new ServiceStart(appConfig, server, logWriter);
	}

	public Task RunAsync(CancellationToken cancellationToken = default) => Server.RunAsync(cancellationToken);

	public async ValueTask DisposeAsync()
	{
		// The server stops first, so its shutdown messages still reach the log writer before the
		// writer is disposed.
		await Server.DisposeAsync();
		await _logWriter.DisposeAsync();
	}
}
