/*
 * Supplies the default Windows IPC endpoint: the configured SocketPath value is used unchanged as
 * the named pipe name. No file cleanup is done, and the transport is a WindowsNamedPipe for that
 * name.
 */
using ConfigurationSupport;
using Microsoft.Extensions.Logging;
using ServiceApi.IPC;

namespace ServiceApi.Ipc
{
    class WindowsIpcPathResolver : IIpcPathResolver
    {
        private readonly ILogger<WindowsIpcPathResolver> logger;

        public WindowsIpcPathResolver(ILogger<WindowsIpcPathResolver> logger)
        {
            this.logger = logger;
        }

        public virtual string Resolve(AppConfig config)
        {
            logger.LogDebug("Resolving Windows Named Pipe for IPC to {{{NamedPipe}}}", config.SocketPath);
            return config.SocketPath;
        }
        
        public ITransport GetTransport(string ipcPath)
        {
            return new WindowsNamedPipe(ipcPath);
        }
    }
}
