/*
 * Tries each drive letter in list order and returns on the first successful mount. Each failure is
 * logged with its status, and when no letter mounts an IOException is thrown.
 */
using Microsoft.Extensions.Logging;

namespace WinFspFileSystem
{
    public static class FileSystemHostExtensions
    {
        // Mounts on the first of the letters that WinFsp accepts.
        public static void MountWithRetry(this IFileSystemHost host, List<char> driveLetters, ILogger logger)
        {
            foreach (var driveLetter in driveLetters)
            {
                var status = host.Mount($"{driveLetter}:");
                // Status 0 is success; any other value is logged in hex before the next letter.
                if (status == 0) return;

                logger.LogWarning("Mounting on {DriveLetter}: failed with status {Status:X}", driveLetter, status);
            }

            // Also reached at once when the list is empty.
            throw new IOException($"Unable to mount on any drive letter ({string.Join(", ", driveLetters)})");
        }
    }
}
