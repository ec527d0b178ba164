namespace WinFspFileSystem
{
    // The drive's current mount point (e.g. "F:"), null while unmounted.
    public class VolumeMountPointRepository
    {
        /// <summary>
        /// Volatile, so a mount point set on one thread is seen by callbacks on other threads.
        /// </summary>
        private volatile string? _mountPoint;

        public string? GetMountPoint() => _mountPoint;

        public void SetMountPoint(string? mountPoint) => _mountPoint = mountPoint;
    }
}
