/*
 * Registers the WinFsp volume as the IVolume along with its config, mount point repository and
 * drive letter support, each as one singleton per container.
 */
using Microsoft.Extensions.DependencyInjection;

namespace WinFspFileSystem
{
    public static class WinFspServiceCollectionExtensions
    {
        public static void AddDriveScopedWinFspFileSystemServices(this IServiceCollection services)
        {
            services.AddSingleton<FileSystemDataGateway.IVolume, WinFspVolume>();
            services.AddSingleton<WinFspVolumeConfig>();
            services.AddSingleton<VolumeMountPointRepository>();
            services.AddSingleton<WindowsDriveSupport>();
        }
    }
}
