/*
 * Registers the drive services with dependency injection. The repository, conflict check,
 * pre-cache orchestrator and shutdown signal are singletons, and platform support is the existing
 * shared Instance.
 */
using FileSystemDataGateway.Drives;
using FileSystemDataGateway.PreCache;
using Microsoft.Extensions.DependencyInjection;
using Prelude;

namespace FileSystemDataGateway;

public static class FileSystemServiceCollectionExtensions
{
    public static void AddGlobalFileSystemDataGatewayService(this IServiceCollection services)
    {
        services.AddSingleton<IDriveRepository, DriveRepository>();
        services.AddSingleton<IDriveConflictCheck, DriveConflictCheck>();
        
        services.AddSingleton<IL1GlobalPreCacheOrchestrator, L1GlobalPreCacheOrchestrator>();

        // Transient, so each resolution of IDrive creates a separate Drive, unlike the singletons
        // around it.
        services.AddTransient<IDrive, Drive>();
        services.AddSingleton<IPlatformSupport>(PlatformSupport.Instance);

        services.AddSingleton<IApplicationShutdownSignal, ApplicationShutdownSignal>();
    }
}
