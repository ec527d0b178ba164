/*
 * Creates and deletes mount-point directories, first by running the mount-helper command through
 * the injected ICommandRunner and, if that fails, by falling back to .NET Directory calls. Each
 * private helper catches and logs its own exceptions and returns a bool, so Create and Delete
 * throw MountException only when both mechanisms fail. TryConfigureMacSmb runs another
 * mount-helper command and reports failure as false instead of throwing.
 */
namespace MountSupport;

using System.Text;
using Microsoft.Extensions.Logging;
using Prelude;

public class MountException : Exception
{
    public MountException(string message) : base(message)
    {
    }
}

public class MountHelper
{
    private readonly ICommandRunner _commandRunner;
    private readonly ILogger _logger;


    public MountHelper(ICommandRunner commandRunner, ILogger logger)
    {
        _commandRunner = commandRunner;
        _logger = logger;
    }

    public void Create(string path, string? owner = null)
    {
        // Go through all available mechanisms to create the mount point
        if (!(CreateDirWithMountHelper(path, owner) || 
            CreateDirWithStdlib(path)))
        {
            throw new MountException($"Unable to create mountpoint {path}");
        }
    }

    public void Delete(string path)
    {
        // The stdlib delete runs only if mount-helper threw or the directory still exists
        // afterward.
        if (!(DeleteDirWithMountHelper(path) || DeleteDirWithStdLib(path)))
        {
            throw new MountException($"Unable to delete mountpoint {path}");
        }
    }

    public bool TryConfigureMacSmb()
    {
        try
        {
            var result = _commandRunner.Run("mount-helper", "configure-mac-smb");
            using var processOutput = result;
            
            var errMsg = processOutput.StandardError.ReadToEnd();
            
            // Any text on stderr counts as failure, whatever the command wrote to stdout.
            if (errMsg.Length > 0)
            {
                _logger.LogError("Failed to configure mac smb with mount-helper. stderr: {}", errMsg);
                return false;
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to configure mac smb with mount-helper");
            return false;
        }

        return true;
    }

    private bool DeleteDirWithStdLib(string path)
    {
        try
        {
            Directory.Delete(path);
            return true;
        }
        catch (DirectoryNotFoundException)
        {
            return true;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to delete directory with stdlib: {}", path);
            return false;
        }
    }

    private bool CreateDirWithMountHelper(string path, string? owner)
    {
        try
        {
            var cmd = owner is null
                ? $"mkdir {QuoteArgument(path)}"
                : $"mkdir {QuoteArgument(path)} {QuoteArgument(owner)}";
            using var result = _commandRunner.Run("mount-helper", cmd);
            
            var errorOutput = result.StandardError.ReadToEnd();
            if (errorOutput.Length > 0)
            {
                _logger.LogError("StdError happened: {}", errorOutput);
            }

            // Success needs both streams empty, so output on stdout alone also sends Create to the
            // stdlib fallback, with no log entry.
            return errorOutput.Length == 0 && result.StandardOutput.ReadToEnd().Length == 0;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to create directory with mount-helper: {}", path);
            return false;
        }
    }

    private bool CreateDirWithStdlib(string path)
    {
        try
        {
            Directory.CreateDirectory(path);
            return true;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to create directory with stdlib: {}", path);
            return false;
        }
    }

    private bool DeleteDirWithMountHelper(string path)
    {
        try
        {
            using var result = _commandRunner.Run("mount-helper", $"rmdir {QuoteArgument(path)}");
            
            _ = result.StandardOutput.ReadToEnd();
            _ = result.StandardError.ReadToEnd();
            
            // Output is drained and discarded; success is judged only by whether the directory
            // still exists.
            return !Directory.Exists(path);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to delete directory with mount-helper: {}", path);
            return false;
        }
    }

    /// <summary>
    /// Wraps the value in double quotes; backslashes are held back and doubled only before a quote
    /// or the closing quote, and each quote gets one more. Null becomes "". Example: a\"b gives
    /// "a\\\"b", and C:\dir\ gives "C:\dir\\".
    /// </summary>
    private static string QuoteArgument(string? value)
    {
        var builder = new StringBuilder("\"");
        var backslashes = 0;
        foreach (var ch in value ?? string.Empty)
        {
            if (ch == '\\')
            {
                backslashes++;
                continue;
            }

            if (ch == '"')
            {
                builder.Append('\\', backslashes * 2 + 1);
            }
            else
            {
                builder.Append('\\', backslashes);
            }

            backslashes = 0;
            builder.Append(ch);
        }

        builder.Append('\\', backslashes * 2);
        builder.Append('"');
        return builder.ToString();
    }
}
