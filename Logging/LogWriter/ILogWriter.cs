/*
 * A sink that receives one fully formatted log line per call.
 */
namespace Logging.LogWriter;

public interface ILogWriter
{
    void WriteLine(string message);
}
