using Autofac;
using Autofac.Extensions.DependencyInjection;
using FileSystemDataGateway;
using FileSystemDataGateway.Drives;
using Microsoft.Extensions.DependencyInjection;

namespace WinFspFileSystem;

// Drive-scope services on Windows: the Frame file system served through a WinFsp volume.
public class WinFspDriveServiceConfiguration : IDriveServiceConfiguration
{
    public void Configure(DriveConfig driveConfig, ContainerBuilder builder)
    {
        builder.AddDriveScopedFrameFileSystemServices(driveConfig);
        var services = new ServiceCollection();
        services.AddDriveScopedWinFspFileSystemServices();
        builder.Populate(services);
    }
}
