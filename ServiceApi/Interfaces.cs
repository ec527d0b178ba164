using System.IO.Pipes;
using ConfigurationSupport;
using Microsoft.Extensions.Logging;
using ServiceApi.IPC;

namespace ServiceApi
{
    public interface IAssetPathResolver
    {
        Task<string> GetPathForAssetAsync(string accountId, string projectId, string assetId);
    }

    /// <summary>
    /// TransportHandler queues the returned message as the reply on the same connection that
    /// received the request.
    /// </summary>
    public interface IMessageHandler
    {
        /// <summary>
        /// A handler MUST always return a value of the same type as the message argument. The Id state member must also be set to the same value as the message's Id.
        /// </summary>
        Task<IpcMessage> HandleMessage(IpcMessage message);
    }

    public interface IShellDispatcher
    {
        void OpenUrl(string url);
    }
}

namespace ServiceApi.IPC
{
    public interface IIpcExceptionHandler
    {
        void Handle(Exception ex);
    }
}
