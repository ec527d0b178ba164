/*
 * Starts external processes with redirected stdout and stderr and wraps each in a ProcessOutput.
 * ProcessOutput exposes the two readers and waits for the exit code only when it is asked for. The
 * environment overload copies each pair over the inherited variables before the start. The
 * shell-execute overload starts the process and returns at once, with no redirection.
 * ProcessOutput.Build makes an output from fixed strings with no process behind it.
 */
using System.Diagnostics;

namespace Prelude;

public class CommandRunner : ICommandRunner
{
    public ICommandRunner.ProcessOutput Run(string fileName,
        string? arguments = null)
    {
        // An empty dictionary leaves the child's inherited environment unchanged.
        return Run(fileName, new Dictionary<string, string>(),
            arguments);
    }

    public ICommandRunner.ProcessOutput Run(
        string fileName,
        IReadOnlyDictionary<string, string> environment,
        string? arguments = null)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = fileName,
            Arguments = arguments,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            CreateNoWindow = true,
        };

        foreach (var (key, value) in environment)
        {
            // Indexer assignment overwrites an inherited variable with the same key instead of
            // throwing.
            startInfo.EnvironmentVariables[key] = value;
        }

        // Process.Start can return null, and FromProcess then yields empty readers whose
        // ReturnCode is -1.
        return ICommandRunner.ProcessOutput.FromProcess(
            Process.Start(startInfo));
    }

    /// <summary>
    /// The started Process is not kept, so the caller cannot wait on it or read its output.
    /// </summary>
    public void Run(string fileName, bool useShellExecute)
    {
        Process.Start(new ProcessStartInfo
        {
            FileName = fileName, CreateNoWindow = true,
            UseShellExecute = useShellExecute,
        });
    }
}

public interface ICommandRunner
{
    /// <summary>
    /// This is a mutable struct, so the exit code cached by ReturnCode stays only on the instance
    /// it was called on, not on earlier copies.
    /// </summary>
    public struct ProcessOutput : IDisposable
    {
        public StreamReader StandardOutput;
        public StreamReader StandardError;

        private Process? _process;
        private int? _exitCode;

        public static ProcessOutput Build(string stdout = "",
            string stderr = "")
        {
            return new ProcessOutput
            {
                StandardOutput = new StreamReader(
                    new MemoryStream(System.Text.Encoding.UTF8.GetBytes(
                        stdout))),
                StandardError = new StreamReader(
                    new MemoryStream(System.Text.Encoding.UTF8.GetBytes(
                        stderr)))
            };
        }

        public static ProcessOutput FromProcess(Process? process)
        {
            if (process == null)
            {
                return Build("", "");
            }

            return new ProcessOutput
            {
                _process = process,
                _exitCode = default,
                StandardOutput = process.StandardOutput,
                StandardError = process.StandardError
            };
        }

        public async Task<int> ReturnCode()
        {
            if (_exitCode.HasValue)
            {
                return _exitCode.Value;
            }

            if (_process != null)
            {
                await _process.WaitForExitAsync();
                // Caching the exit code lets later calls skip the wait.
                _exitCode = _process.ExitCode;
                return _exitCode.Value;
            }

            // -1 marks an output built from strings, which has no process to wait on.
            return -1;
        }

        public void Dispose()
        {
            // Only the process is disposed, and readers built by Build are left as they are.
            _process?.Dispose();
        }
    }

    ProcessOutput Run(string fileName, string? arguments = null);
    ProcessOutput Run(string fileName,
        IReadOnlyDictionary<string, string> environment,
        string? arguments = null);

    void Run(string fileName, bool useShellExecute);
}
