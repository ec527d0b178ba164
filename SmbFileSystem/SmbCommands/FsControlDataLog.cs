/*
 * Extension that renders control data for logs. Symbolic-link reparse data shows its substitute
 * name and relative flag, and any other type yields empty text.
 */
using SmbFileSystem.FileSystemControlCodes.FsControlOutput;

namespace SmbFileSystem.SmbCommands;

internal static class FsControlDataLog
{
    public static string Log(this IFsControlData data)
    {
        return data switch
        {
            SymbolicLinkReparseData symlinkData => $"{symlinkData.SubstituteName}, relative: {symlinkData.IsRelative}",
            _ => "",
        };
    }
}
