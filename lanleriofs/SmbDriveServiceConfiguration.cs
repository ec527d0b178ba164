using Autofac;
using Autofac.Extensions.DependencyInjection;
using FileSystemDataGateway;
using FileSystemDataGateway.Drives;
using Microsoft.Extensions.DependencyInjection;
using SmbFileSystem;

namespace Lanleriofs;

/// <summary>The drive scope on macOS/Linux: the Frame file system served by the SMB volume.</summary>
public class SmbDriveServiceConfiguration : IDriveServiceConfiguration
{
    public void Configure(DriveConfig driveConfig, ContainerBuilder builder)
    {
        builder.AddDriveScopedFrameFileSystemServices(driveConfig);
        var services = new ServiceCollection();
        services.AddDriveScopedMacOsSmbFileSystemServices();
        builder.Populate(services);
    }
}
