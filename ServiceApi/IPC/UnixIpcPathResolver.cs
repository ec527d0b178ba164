/*
 * Supplies the default Unix IPC endpoint, which is the configured socket path. Any leftover file
 * there is deleted first so a new socket can be bound, and the transport is a UnixSocket for that
 * path.
 */
using ConfigurationSupport;
using Microsoft.Extensions.Logging;
using ServiceApi.IPC;

namespace ServiceApi.Ipc
{
    class UnixIpcPathResolver : IIpcPathResolver
    {
        private readonly ILogger<UnixIpcPathResolver> logger;

        public UnixIpcPathResolver(ILogger<UnixIpcPathResolver> logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Virtual so a subclass can pick another path while reusing this cleanup pattern and the
        /// transport.
        /// </summary>
        public virtual string Resolve(AppConfig config)
        {
            logger.LogDebug("Resolving Unix Socket for IPC to {{{SocketPath}}}", config.SocketPath);
            if (File.Exists(config.SocketPath))
            {
                File.Delete(config.SocketPath);
            }
            return config.SocketPath;
        }

        public ITransport GetTransport(string ipcPath)
        {
            return new UnixSocket(ipcPath);
        }
    }
}
