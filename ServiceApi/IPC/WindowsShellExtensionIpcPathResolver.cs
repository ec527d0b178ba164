/*
 * Points shell extension IPC at a fixed local named pipe instead of the configured path, so the
 * AppConfig argument is ignored. The inherited WindowsNamedPipe transport is reused for that pipe.
 */
using ConfigurationSupport;
using Microsoft.Extensions.Logging;

namespace ServiceApi.Ipc
{
    class WindowsShellExtensionIpcPathResolver : WindowsIpcPathResolver
    {
        private readonly ILogger _logger;

        public WindowsShellExtensionIpcPathResolver(ILogger<WindowsShellExtensionIpcPathResolver> logger) : base(logger)
        {
            _logger = logger;
        }

        public override string Resolve(AppConfig config)
        {
            const string namedPipe = "\\\\.\\pipe\\lanlerioShellExtIPC-pipe";
            _logger.LogDebug("Resolving Windows Named Pipe for Shell Extension IPC to {{{NamedPipe}}}", namedPipe);
            
            return namedPipe;
        }
    }
}
