using Autofac;

namespace FileSystemDataGateway.Drives;

/// <summary>
///     Configures drive-level services.
/// </summary>
public interface IDriveServiceConfiguration
{
    /// <summary>
    /// Adds registrations for one drive config to the given Autofac builder, before that container
    /// is built.
    /// </summary>
    void Configure(DriveConfig driveConfig, ContainerBuilder builder);
}
