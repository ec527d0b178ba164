/*
 * Per-request context exposing a request id, metrics, abort and keyed values.
 */
namespace FrameApi.ExecuteHandler;

public interface IExecuteContext
{
    void Abort();
    string RequestId { get; }
    ExecuteMetrics Metrics { get; }
    void AddValue(string key, object value);
}
