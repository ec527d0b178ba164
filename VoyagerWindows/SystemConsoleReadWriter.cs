/*
 * Console adapter that adds raw character reads from process stdin to the System.CommandLine
 * console abstraction. Its output streams and redirection flags are delegated to a SystemConsole.
 */
using System.CommandLine;
using System.CommandLine.IO;
using ConfigurationSupport;
using WebSupport;
using WinFspFileSystem;

namespace VoyagerWindows;

public interface IConsoleReadWriter : IConsole
{
    int Read(char[] buffer);
}

public class SystemConsoleReadWriter : IConsoleReadWriter
{
    private readonly SystemConsole _console = new();
    public IStandardStreamWriter Out => _console.Out;
    public bool IsOutputRedirected => _console.IsOutputRedirected;
    public IStandardStreamWriter Error => _console.Error;
    public bool IsErrorRedirected => _console.IsErrorRedirected;
    public bool IsInputRedirected => _console.IsInputRedirected;

    /// <summary>
    /// Returns the number of characters read, up to the buffer length, and 0 at end of input.
    /// </summary>
    public int Read(char[] buffer) => Console.In.Read(buffer, 0, buffer.Length);
}
