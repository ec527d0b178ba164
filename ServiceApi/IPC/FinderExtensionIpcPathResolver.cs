/*
 * Resolves the Unix socket path for extension IPC inside the App Group container looked up for the
 * configured group id, in place of the configured path. The inherited Unix socket transport is
 * kept. A stale socket file at that path is deleted first so a new listener can bind there.
 */
using ConfigurationSupport;
using MacOsSystemHelper;
using Microsoft.Extensions.Logging;

namespace ServiceApi.Ipc
{
    class FinderExtensionIpcPathResolver : UnixIpcPathResolver
    {
        private readonly IMacOsSystemHelper macOsSystemHelper;

        private readonly ILogger _logger;

        public FinderExtensionIpcPathResolver(IMacOsSystemHelper macOsSystemHelper, ILogger<FinderExtensionIpcPathResolver> logger) : base(logger)
        {
            this.macOsSystemHelper = macOsSystemHelper;
            _logger = logger;
        }

        public override string Resolve(AppConfig appConfig)
        {
            var containerPath = macOsSystemHelper.GetAppGroupContainerPath(appConfig.AppleGroupId);

            // A null or empty container path aborts with FileNotFoundException before any file is
            // touched.
            if (string.IsNullOrEmpty(containerPath))
            {
                throw new FileNotFoundException($"Could not resolve App Group container for {appConfig.AppleGroupId}");
            }

            const string socketName = ".lanlerioIPC.sock";
            var socketPath = Path.Combine(containerPath, socketName);

            if (File.Exists(socketPath))
            {
                File.Delete(socketPath);
            }

            _logger.LogDebug("Resolving Unix Socket for Finder Extension IPC to {{{SocketPath}}}", socketPath);
            return socketPath;
        }
    }
}
