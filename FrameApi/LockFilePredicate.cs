/*
 * Recognizes lock files by checking whether the name ends with a fixed extension.
 */
namespace FrameApi;

public static class LockFilePredicate
{
    private const string PremiereLockFileExtension = ".prlock";

    public static bool IsLockFile(string fileName)
    {
        // EndsWith with a string argument compares case-sensitively under the current culture.
        return fileName.EndsWith(PremiereLockFileExtension);
    }
}
