/*
 * Manages Finder sidebar favorites by running a bundled helper executable with quoted arguments,
 * and looks up app group container paths through a native library. Adding always removes the same
 * name first. Both sidebar operations log failures instead of throwing. The container lookup
 * copies a UTF-8 string returned by native code, then frees the native buffer.
 */
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Prelude;

namespace MacOsSystemHelper;

public interface IMacOsSystemHelper
{
    void AddFinderFavorite(string name, string volumePath);

    void RemoveFinderFavorite(string name);

    string? GetAppGroupContainerPath(string groupId);
}

public class MacOsSystemHelper(ICommandRunner commandRunner, ILogger<MacOsSystemHelper> logger)
    : IMacOsSystemHelper
{
    public void AddFinderFavorite(string name, string volumePath)
    {
        // Clears any entry with this name before adding. A failed removal is only logged, so the
        // add still runs.
        RemoveFinderFavorite(name);

        try
        {
            logger.LogTrace("Adding {} {} {}", name, volumePath, FinderSidebarHelper);
            commandRunner.Run(
                FinderSidebarHelper,
                $"add {QuoteArgument(name)} {QuoteArgument(volumePath)}"
            );
        }
        catch (Exception ex)
        {
            logger.LogError(
                ex,
                "Failed to add finder favorite name : \"{}\" path: \"{}\"",
                name,
                volumePath
            );
        }
    }

    public void RemoveFinderFavorite(string name)
    {
        try
        {
            logger.LogTrace("Removing {} {}", name, FinderSidebarHelper);
            commandRunner.Run(FinderSidebarHelper, $"remove {QuoteArgument(name)}");
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to remove finder favorite name: \"{}\"", name);
        }
    }

    public string? GetAppGroupContainerPath(string groupId)
    {
        return GetAppGroupContainerPathNative(groupId);
    }

    private static string QuoteArgument(string? value)
    {
        // Doubles any backslashes just before a quote and escapes the quote, so a"b becomes a\"b,
        // which is returned as "a\"b".
        var escaped = Regex.Replace(value ?? string.Empty, @"(\\*)""", @"$1$1\""");
        // Doubles trailing backslashes so they don't escape the closing quote, so x\ becomes
        // "x\\". A null value gives "".
        return "\"" + Regex.Replace(escaped, @"(\\+)$", "$1$1") + "\"";
    }

    private static string? GetAppGroupContainerPathNative(string groupId)
    {
        var ptr = CopyAppGroupContainerPath(groupId);
        if (ptr == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            return Marshal.PtrToStringUTF8(ptr);
        }
        finally
        {
            // Runs even if the conversion throws, releasing the native buffer with the C library
            // free.
            free(ptr);
        }
    }

    [DllImport("MacOsSystemHelper", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr CopyAppGroupContainerPath(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string groupId
    );

    [DllImport("/usr/lib/libSystem.B.dylib", EntryPoint = "free")]
    private static extern void free(IntPtr ptr);

    /// <summary>
    /// Points to the executable inside the app bundle next to this assembly. If that directory is
    /// unknown, the path is relative.
    /// </summary>
    private static readonly string FinderSidebarHelper = Path.Combine(
        Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location)
            ?? string.Empty,
        "FinderSidebarHelper.app",
        "Contents",
        "MacOS",
        "FinderSidebarHelper"
    );
}
