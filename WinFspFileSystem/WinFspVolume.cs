/*
 * Wraps a WinFsp file system host as an IVolume and tracks its mount state. The constructor builds
 * a WinFspFileSystem from the injected data-access services and hands it to a host, which a test
 * can supply instead. Mounting gets candidate drive letters from the drive support and mounts
 * through the host. It then publishes the resulting mount point to the shared repository, and
 * unmounting clears it again. Both methods lock the instance and do their work synchronously, so
 * the tasks they return are already complete.
 */
using ConfigurationSupport;
using FileSystemDataGateway;
using FileSystemSupport;
using Microsoft.Extensions.Logging;
using WinFspFileSystem.WinFspSource;

namespace WinFspFileSystem
{
    public class WinFspVolume : IVolume
    {
        private readonly ILogger<WinFspVolume> _logger;
        private readonly WindowsDriveSupport _windowsDriveSupport;
        private readonly VolumeMountPointRepository _volumeMountPointRepository ;
        private readonly string _teamMountPointLetter;

        public IFileSystemHost Host { get; }
        /// <summary>
        /// The host reports a device-style path, and removing the \\.\ prefix turns \\.\X: into X:.
        /// The value is null whenever the host returns null.
        /// </summary>
        public string? MountPoint => Host.MountPoint()?.Replace(@"\\.\", "");
        public MountStatus Status { get; private set; }

        public WinFspVolume(
            ILoggerFactory loggerFactory,
            WinFspVolumeConfig config,
            WindowsDriveSupport windowsDriveSupport,
            IFileMetadata fileMetadata,
            IFileOpener fileOpener,
            IFileReader fileReader,
            IFileWriter fileWriter,
            FileSystemDataGateway.FileHandles.IFileHandlesRepository fileHandlesRepository,
            VolumeMountPointRepository mountPointRepo,
            IExtendedAttributesRepository extendedAttributesRepository,
            Func<WinFspFileSystem, IFileSystemHost>? testFileSystemHostBuilder = null)
        {
            _logger = loggerFactory.CreateLogger<WinFspVolume>();
            _windowsDriveSupport = windowsDriveSupport;
            _volumeMountPointRepository = mountPointRepo;
            _teamMountPointLetter = config.TeamMountPointLetter;

            var windowsFileSystem = new WinFspFileSystem(
                fileMetadata,
                fileOpener,
                fileReader,
                fileWriter,
                fileHandlesRepository,
                _volumeMountPointRepository,
                config,
                loggerFactory.CreateLogger<WinFspFileSystem>(),
                extendedAttributesRepository);

            // The real FileSystemHost is used when no builder is given, and also when the builder
            // returns null.
            Host = testFileSystemHostBuilder?.Invoke(windowsFileSystem) ?? new FileSystemHost(windowsFileSystem);
        }

        /// <summary>
        /// Synchronized locks on this instance, and UnmountAsync takes the same lock, so a mount
        /// and an unmount never run at the same time.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public Task MountAsync(TimeSpan? timeout = null)
        {
            // A second call while Mounting or Mounted does nothing and returns a completed task.
            if (Status != MountStatus.Unmounted) return Task.CompletedTask;

            _logger.LogInformation("Mounting file system...");
            Status = MountStatus.Mounting;

            try
            {
                List<char> drives = _windowsDriveSupport.GetAvailableDriveLetters(_teamMountPointLetter);
                Host.MountWithRetry(drives, _logger);
            } 
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error mounting file system");
                // Going back to Unmounted lets a later call try again; otherwise the guard above
                // would turn away every retry.
                Status = MountStatus.Unmounted;
                throw;
            }

            // This is reached only after the host mounted without throwing, so the repository
            // never holds a mount point that failed.
            _volumeMountPointRepository.SetMountPoint(this.MountPoint);
            Status = MountStatus.Mounted;
            _logger.LogInformation("Successfully mounted file system; MountPoint: {MountPoint}", this.MountPoint);
            return Task.CompletedTask;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public Task UnmountAsync(TimeSpan? timeout = null)
        {
            // Only a Mounted volume is unmounted; in any other state the call does nothing.
            if (Status != MountStatus.Mounted) return Task.CompletedTask;

            _logger.LogInformation("Unmounting file system from {MountPoint}...", MountPoint);
            // This is captured before Host.Unmount because MountPoint is read live from the host,
            // and the success log below needs the old value.
            var mountPoint = MountPoint;
            try
            {
                Host.Unmount();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error unmounting file system from {MountPointBeforeUnmount}, current mount point: \"{CurrentMountPoint}\"", mountPoint, MountPoint);
                // On failure Status stays Mounted and the repository keeps the old mount point, so
                // a later call will try the unmount again.
                throw;
            }

            _volumeMountPointRepository.SetMountPoint(null);
            Status = MountStatus.Unmounted;

            _logger.LogInformation("Successfully unmounted file system from {MountPoint}", mountPoint);

            return Task.CompletedTask;
        }

        /// <summary>
        /// Only the host is disposed; Status and the repository entry are left unchanged.
        /// </summary>
        public void Dispose()
        {
            Host.Dispose();
        }
    }
}
