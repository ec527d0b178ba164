/*
 * Registers the SMB server's services in a dependency-injection container, every one as a
 * singleton, so each resolution within one container returns the same instance. The services are
 * support repositories, the macOS helper, one class per SMB command, and the parts that take
 * packets, build commands, queue them and run the server. The volume is registered twice, once as
 * IMacOsSmbVolume and once as the gateway's IVolume.
 */
using Microsoft.Extensions.DependencyInjection;
using SmbFileSystem.FileSystemControlCodes;
using SmbFileSystem.SmbCommands;
using SmbFileSystem.SmbHeaderSupport;
using SmbFileSystem.SmbSession;
using SmbFileSystem.SmbSupport;

namespace SmbFileSystem;

public static class SmbServiceCollectionExtensions
{
    public static void AddDriveScopedMacOsSmbFileSystemServices(this IServiceCollection services)
    {
        services.AddSingleton<IRandomIdGenerator, RandomIdGenerator>();
        services.AddSingleton<IFileIdsRepository, FileIdsRepository>();
        services.AddSingleton<IAsyncIdsRepository, AsyncIdsRepository>();
        services.AddSingleton<MacOsSystemHelper.IMacOsSystemHelper, MacOsSystemHelper.MacOsSystemHelper>();
        services.Add(ServiceDescriptor.Singleton(typeof(ISmbFileHandlesRepository), typeof(SmbFileHandlesRepository)));

        services.AddSingleton<Negotiate>();
        services.AddSingleton<SessionSetup>();
        services.AddSingleton<TreeConnect>();
        services.AddSingleton<Create>();
        services.AddSingleton<Close>();
        services.AddSingleton<QueryInfo>();
        services.AddSingleton<QueryDirectory>();
        services.AddSingleton<TreeDisconnect>();
        services.AddSingleton<SessionLogoff>();
        services.AddSingleton<Read>();
        services.AddSingleton<Echo>();
        services.AddSingleton<Write>();
        services.AddSingleton<Lock>();
        services.AddSingleton<SetInfo>();
        services.AddSingleton<Flush>();
        services.AddSingleton<IoCtl>();
        services.AddSingleton<OpLockBreak>();

        services.AddSingleton<IChangeNotifyMonitor, ChangeNotifyMonitor>();
        services.AddSingleton<ILeaseMonitor, LeaseMonitor>();
        // Binding the interface to QueryDirectory gives a singleton of its own, separate from the
        // concrete QueryDirectory registered above.
        services.AddSingleton<IQueryDirectory, QueryDirectory>();
        services.AddSingleton<ISmbCommandFactory, SmbCommandFactory>();
        services.AddSingleton<ISmbPacketsHandler, SmbPacketsHandler>();
        services.AddSingleton<ISmbCommandQueues, SmbCommandQueues>();
        services.AddSingleton<SmbServerConfig>();
        services.AddSingleton<SmbServer>();
        services.AddSingleton<MacOsSmbVolumeConfig>();
        services.AddSingleton<IMacOsSmbVolume, MacOsSmbVolume>();
        // The factory forwards to the IMacOsSmbVolume registration, so both interfaces resolve to
        // one shared volume object instead of two.
        services.AddSingleton<FileSystemDataGateway.IVolume>(sp => sp.GetRequiredService<IMacOsSmbVolume>());
    }
}
