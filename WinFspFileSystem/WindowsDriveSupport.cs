/*
 * Lists the drive letters that are not reported in use for the current user, comparing in upper
 * case so that a lower-case report still excludes its letter.
 */
using FileSystemDataGateway;

namespace WinFspFileSystem
{
    public class WindowsDriveSupport
    {
        private readonly IVolumeInfoSupport _volumeInfoSupport;

        public WindowsDriveSupport(IVolumeInfoSupport volumeInfoSupport)
        {
            _volumeInfoSupport = volumeInfoSupport;
        }

        // Free letters from Z down, the preferred one first when it is free.
        public List<char> GetAvailableDriveLetters(string? preferredDriveLetter)
        {
            var inUse = _volumeInfoSupport.GetDriveLettersInUseForCurrentUser().Select(char.ToUpperInvariant).ToHashSet();
            var available = Enumerable.Range('A', 26).Select(letter => (char)letter).Reverse()
                .Where(letter => !inUse.Contains(letter)).ToList();

            // Only the first character counts, so "d" and "D:" both mean D; with C in use this
            // gives D, Z, Y, …, E, B, A, while a taken or empty preference keeps the plain Z-to-A
            // order.
            if (preferredDriveLetter is { Length: > 0 } && available.Remove(char.ToUpperInvariant(preferredDriveLetter[0])))
            {
                available.Insert(0, char.ToUpperInvariant(preferredDriveLetter[0]));
            }

            return available;
        }
    }
}
