namespace FrameApi.ExecuteHandler;

public interface IExecuteContext
{
    void Abort();
    string RequestId { get; }
}
