/*
 * Writes data to a sibling file with the temporary extension, then renames it onto path; the
 * finally block tries to remove any leftover temporary file and ignores errors.
 */
using System.IO;

namespace DiskSupport;

public static class DiskOperationAtomicWrite
{
    public static void WriteToFileAtomic(this IDiskOperations diskOperations, string path, byte[] data, string tempFileExtension = "tmp")
    {
        var tmpPath = Path.ChangeExtension(path, tempFileExtension);
        try
        {
            diskOperations.WriteAllBytes(tmpPath, data);
            diskOperations.RenameAtomic(tmpPath, path);
        }
        finally
        {
             try { diskOperations.DeleteFile(tmpPath); } catch { }
        }
    }
}
