/*
 * Builds the generic host that runs the service. Configuration, encryption, repositories and
 * clients go into the default service collection, and Autofac registers the IPC handlers, codec,
 * servers, path resolvers and shell dispatchers for each platform. The IPC servers and the
 * power-save notifier are hosted services resolved from the container, so the host starts and
 * stops their single Autofac instances. A process monitor watches the parent process, and when it
 * disappears the server signals shutdown and stops the host. DisposeAsync takes the same shutdown
 * path and then disposes the host.
 */
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Autofac.Features.AttributeFilters;
using Auth;
using ConfigurationSupport;
using FileSystemDataGateway;
using FileSystemDataGateway.Drives;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ServiceApi.IPC;
using ServiceApi.Ipc;
using WebSupport;
using WebSupport.Encryption;
using Logging;
using DiskSupport;
using DateTimeSupport;
using MacOsSystemHelper;
using Prelude;

namespace ServiceApi;

public sealed class Server : IAsyncDisposable
{
	public readonly IHost App;
	private readonly ILogger _logger;

	/// <summary>
	/// The DI service descriptors registered with this server's service collection, captured at
	/// construction time.
	/// </summary>
	public List<ServiceDescriptor> ServiceRegistrations { get; private set; }

	public Server(
		AppConfig appConfig,
		ILoggerProvider loggerProvider,
		IEnumerable<ServiceDescriptor>? serviceOverrides = null,
		IEnumerable<Module>? globalModules = null,
		IProcessMonitor? processMonitor = null
	)
	{
		// Falls back to the shared monitor when the caller supplies none.
		processMonitor ??= ProcessMonitor.Instance;

		_logger = loggerProvider.CreateLogger("Server");

		_logger.LogInformation(
			"Constructing SDK socket server at {socket}; logDirectoryPath: {logDirectoryPath}; parentProcessId: {parentProcessId}",
			appConfig.SocketPath,
			appConfig.CurrentRunLogDirectoryPath,
			appConfig.ParentProcessId
		);

		var builder = Host.CreateDefaultBuilder();

		builder.ConfigureServices(services =>
		{
			// The same key string feeds two ciphers. Aes256 takes it as given, while the GCM
			// credentials take its base64-decoded bytes, so a key that is not valid base64 makes
			// host building throw FormatException.
			services.AddSingleton<Aes256>(new Aes256(appConfig.AesKey));
			services.AddSingleton<Aes256GcmCredentials>(new Aes256GcmCredentials
			{
				Key = Convert.FromBase64String(appConfig.AesKey),
			});
			services.AddSingleton<AppConfig>(appConfig);
			services.AddSingleton<IDiskOperations>(DiskOperations.Instance);
			services.AddSingleton<ITimeSource>(SystemTimeSource.Instance);
			services.AddSingleton<IEnvironmentDictionary>(EnvironmentDictionary.Instance);
			services.AddSingleton<IAuthSessionRepository, AuthSessionRepository>();
			services.AddSingleton<IAdobeClient, AdobeClient>();
			services.AddSingleton<ICommandRunner, CommandRunner>();
			services.AddSingleton<ISessionRefreshNotifier, SessionRefreshNotifier>();
			services.AddGlobalFileSystemDataGatewayService();

			// Overrides are added after the defaults, and the last registration for a type is the
			// one resolved singly, so an override replaces the default.
			foreach (var serviceOverride in serviceOverrides ?? [])
			{
				services.Add(serviceOverride);
			}

			services.AddLogging(logBuilder => logBuilder.ConfigureLogging(appConfig.LogLevel, loggerProvider));
			services.AddSingleton<IMacOsSystemHelper, MacOsSystemHelper.MacOsSystemHelper>();
			// Resolving through the container, instead of registering the types as hosted services
			// directly, makes the hosted instance the same single instance other components
			// receive, such as SuiteIpcServer as the notifier's IIpcMessageSender.
			services.AddHostedService(provider => provider.GetRequiredService<SuiteIpcServer>());
			services.AddHostedService(provider => provider.GetRequiredService<PowerSaveBlockerNotifier>());
			// The Linux branch below registers no ExtensionIpcServer, so it is not hosted there.
			if (!PlatformSupport.Instance.IsLinux)
			{
				services.AddHostedService(provider => provider.GetRequiredService<ExtensionIpcServer>());
			}

			// Snapshot of every registration made in this callback, including overrides, logging
			// and hosted services; the Autofac registrations below are not part of it.
			ServiceRegistrations = [.. services];
		});

		builder.UseServiceProviderFactory(new AutofacServiceProviderFactory(containerBuilder =>
		{
			// The Ext-named handler and Ext-keyed path resolvers are reachable only by key.
			// WithAttributeFiltering on ExtensionIpcServer lets constructor parameters marked with
			// a key filter receive them.
			containerBuilder.RegisterType<MessageHandler>().As<IMessageHandler>().SingleInstance();
			containerBuilder.RegisterType<ExtensionMessageHandler>().Named<IMessageHandler>("Ext").SingleInstance();
			containerBuilder.RegisterType<Aes256Gcm>().SingleInstance();
			containerBuilder.RegisterType<IpcEncryptedCodec>().As<IIpcMessageCodec>().SingleInstance();
			containerBuilder.RegisterType<IpcExceptionThrower>().As<IIpcExceptionHandler>().SingleInstance();
			containerBuilder.RegisterType<SuiteIpcServer>().As<IIpcMessageSender>().AsSelf().SingleInstance();
			containerBuilder.RegisterType<PowerSaveBlockerNotifier>().SingleInstance();
			containerBuilder.RegisterType<AssetPathResolver>().As<IAssetPathResolver>().SingleInstance();

			if (PlatformSupport.Instance.IsWindows)
			{
				containerBuilder.RegisterType<ExtensionIpcServer>().WithAttributeFiltering().SingleInstance();
				containerBuilder.RegisterType<WindowsIpcPathResolver>().As<IIpcPathResolver>().SingleInstance();
				containerBuilder.RegisterType<WindowsShellExtensionIpcPathResolver>().Keyed<IIpcPathResolver>("Ext").SingleInstance();
				// ShellDispatcher is marked windows-only, and this guard is the form the platform
				// compatibility analyzer recognises.
				if (OperatingSystem.IsWindows())
				{
					containerBuilder.RegisterType<ShellDispatcher>().As<IShellDispatcher>().SingleInstance();
				}
			}
			else if (PlatformSupport.Instance.IsMacOs)
			{
				containerBuilder.RegisterType<ExtensionIpcServer>().WithAttributeFiltering().SingleInstance();
				containerBuilder.RegisterType<UnixIpcPathResolver>().As<IIpcPathResolver>().SingleInstance();
				containerBuilder.RegisterType<FinderExtensionIpcPathResolver>().Keyed<IIpcPathResolver>("Ext").SingleInstance();
				containerBuilder.RegisterType<NoOpShellDispatcher>().As<IShellDispatcher>().SingleInstance();
			}
			else if (PlatformSupport.Instance.IsLinux)
			{
				containerBuilder.RegisterType<UnixIpcPathResolver>().As<IIpcPathResolver>().SingleInstance();
				containerBuilder.RegisterType<NoOpShellDispatcher>().As<IShellDispatcher>().SingleInstance();
			}

			// Modules are registered last, so their registrations take precedence over the ones
			// above for single resolution.
			foreach (var globalModule in globalModules ?? [])
			{
				containerBuilder.RegisterModule(globalModule);
			}
		}));

		App = builder.Build();

		// The monitor is set up only after Build, so the callback can reach App and its services.
		processMonitor.Monitor(appConfig.ParentProcessId, () =>
		{
			_logger.LogError(
				"Parent process not found (process id {ProcessId})",
				appConfig.ParentProcessId
			);
			// Shutdown is signalled before the host stops so listeners can react first. Errors
			// from the signal are logged and swallowed, so stopping still happens.
			this.TrySignalShutdown();
			App.StopAsync();
		});
	}

	public async Task RunAsync(CancellationToken cancellationToken = default)
	{
		try
		{
			await App.RunAsync(cancellationToken);
		}
		catch (Exception ex)
		{
			// Logs whether cancellation had been requested, then rethrows the exception unchanged.
			_logger.LogError(ex, "Failed RunAsync(), cancelled: {}", cancellationToken.IsCancellationRequested);
			throw;
		}
	}

	public async ValueTask DisposeAsync()
	{
		this.TrySignalShutdown();
		await App.StopAsync();
		App.Dispose();
	}

	private void TrySignalShutdown()
	{
		try
		{
			// GetService returns null when no shutdown signal is registered, and then nothing is
			// signalled.
			App.Services.GetService<IApplicationShutdownSignal>()?.SignalShutdown();
		}
		catch (Exception ex)
		{
			this._logger.LogWarning(ex, "Failed to signal application shutdown");
		}
	}
}
