/*
 * Opens a URL on Windows by creating the ShellWindows COM object and walking its open shell
 * windows. It asks the first usable window's document application to ShellExecute the URL with the
 * open verb. Type lookup, instance creation and COM release go through delegates that default to
 * the runtime's COM calls, so they can be replaced. Each non-null window item and the ShellWindows
 * object itself are released in finally blocks, whether the call succeeds, skips a window or
 * throws.
 */
using System.Runtime.Versioning;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Microsoft.CSharp.RuntimeBinder;

namespace ServiceApi;

[SupportedOSPlatform("windows")]
public class ShellDispatcher : IShellDispatcher
{
    private readonly ILogger<ShellDispatcher> logger;
    private const string ShellClsid = "9BA05972-F6A8-11CF-A442-00A0C90A8F39";
    private static readonly Guid ShellWindowsClsid = new Guid(ShellClsid);
    private readonly Func<Guid, Type?> _getTypeFromClsid;
    private readonly Func<Type, object?> _createInstance;
    private readonly Func<object, int> _releaseComObject;

    public ShellDispatcher(
        ILogger<ShellDispatcher> logger,
        Func<Guid, Type>? getTypeFromClsid = null,
        Func<Type, object>? createInstance = null,
        Func<object, int>? releaseComObject = null
    )
    {
        this.logger = logger;
        this._getTypeFromClsid = getTypeFromClsid ?? Type.GetTypeFromCLSID;
        this._createInstance = createInstance ?? Activator.CreateInstance;
        // The default release calls ReleaseComObject only on real COM wrappers and returns 0 for
        // anything else, such as a plain object from a replaced factory.
        this._releaseComObject = releaseComObject ?? (obj => obj.GetType().IsCOMObject ? Marshal.ReleaseComObject(obj) : 0);
    }

    public void OpenUrl(string url)
    {
        var type = this._getTypeFromClsid(ShellWindowsClsid)
            ?? throw new InvalidOperationException("Could not find ShellWindows COM type");

        var shellWindows = this._createInstance(type)
            ?? throw new InvalidOperationException("Could not create ShellWindows COM instance");

        try
        {
            // ShellWindows is a late-bound COM interface, so we use dynamic runtime binding
            // here. ReleaseComObject must happen even if the dispatch loop fails.

            var dynamicShellWindows = (dynamic)shellWindows;
            // Count is read once, and the loop tries indexes 0 to Count - 1; with 3 windows it
            // tries items 0, 1 and 2.
            var count = (int)dynamicShellWindows.Count;
            for (int i = 0; i < count; i++)
            {
                var window = dynamicShellWindows.Item(i);

                if (window == null)
                {
                    continue; // empty slot
                }

                try
                {
                    var document = window.Document;
                    // The arguments are the URL, empty parameters, an empty directory, the open
                    // verb and show command 1. Returning here still runs both finally blocks,
                    // which release this window and then the ShellWindows object.
                    document.Application.ShellExecute(url, "", "", "open", 1);
                    return;
                }
                catch (Exception detailEx)
                {
                    this.logger.LogTrace("ShellWindows item {i} unusable: {msg}", i, detailEx.Message);
                    // A failing window is logged at trace level and skipped. If no window
                    // succeeds, the method returns without opening the URL and without throwing.
                    continue; // not all ShellWindows items behave the same
                }
                finally
                {
                    this._releaseComObject(window);
                }
            }
        }
        catch (RuntimeBinderException)
        {
            // Only binding failures outside the per-window try reach this handler, from Count or
            // Item, because each window's own errors are caught above.
            throw new InvalidOperationException("ShellWindows COM object does not conform to IShellWindow");
        }
        finally
        {
            this._releaseComObject(shellWindows);
        }
    }
}
