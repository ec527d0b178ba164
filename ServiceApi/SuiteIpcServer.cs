/*
 * Hosts an IPC server: on start it resolves an endpoint, binds a transport once and runs a
 * background loop that accepts clients. Each client is served on its own task until it closes and
 * is then dropped from the shared connection set. Outgoing messages, including session refresh
 * notices, are queued on every connection in that set. Disposal cancels all loops through one
 * lifecycle token, forgets clients and closes the transport, and it is final: the server cannot
 * start again.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Auth;
using Autofac.Features.AttributeFilters;
using Concurrency;
using ConfigurationSupport;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ServiceApi.Ipc;
using ServiceApi.IPC;

namespace ServiceApi
{
    public class SuiteIpcServer : IDisposable, IHostedService, IIpcMessageSender
    {
        private readonly AppConfig appConfig;
        private readonly IIpcPathResolver pathResolver;
        private readonly IMessageHandler messageHandler;
        private readonly IIpcMessageCodec transportCodec;
        private readonly ISessionRefreshNotifier sessionRefreshNotifier;
        private readonly IIpcExceptionHandler ipcExceptionHandler;
        private readonly ILogger<SuiteIpcServer> logger;

        /// <summary>
        /// Cancelled by Dispose to end the accept loop and client tasks; its IsDisposed flag also
        /// makes Dispose run once and makes StartAsync refuse a restart.
        /// </summary>
        private readonly IdempotentCancellationTokenSource _lifecycleTokenSource = new();
        /// <summary>
        /// Added to by the accept loop, removed when a client task ends, and snapshotted by
        /// SendMessage.
        /// </summary>
        private readonly ConcurrentSet<TransportHandler> _connections = new();
        private ITransport? _transport;

        public SuiteIpcServer(
                AppConfig appConfig,
                IIpcPathResolver pathResolver,
                IMessageHandler messageHandler,
                IIpcMessageCodec transportCodec,
                ISessionRefreshNotifier sessionRefreshNotifier,
                IIpcExceptionHandler ipcExceptionHandler,
                ILogger<SuiteIpcServer> logger)
        {
            this.appConfig = appConfig;
            this.pathResolver = pathResolver;
            this.messageHandler = messageHandler;
            this.transportCodec = transportCodec;
            this.sessionRefreshNotifier = sessionRefreshNotifier;
            this.ipcExceptionHandler = ipcExceptionHandler;
            this.logger = logger;
        }

        public bool HasConnection => 0 < _connections.Count; 

        public int ConnectionsCount => _connections.Count;

        /// <summary>
        /// Stopping disposes the server, so a later StartAsync throws ObjectDisposedException.
        /// </summary>
        public Task StopAsync(CancellationToken cancellationToken)
        {
            Dispose();
            return Task.CompletedTask;
        }

        public Task StartAsync(CancellationToken token)
        {
            ObjectDisposedException.ThrowIf(_lifecycleTokenSource.IsDisposed, this);
            // Either the host token or disposal stops the listener; Listen only starts the
            // background loop, so this returns without waiting for clients.
            var cancellationToken = CancellationTokenSource.CreateLinkedTokenSource(token, _lifecycleTokenSource.Token).Token;
            Listen(cancellationToken);
            return Task.CompletedTask;
        }

        private void Listen(CancellationToken token)
        {
            // Placeholder so the error log has a value if Resolve throws.
            var resolvedSocketPath = "uninitializedSocketPath";
            try
            {
                resolvedSocketPath = pathResolver.Resolve(appConfig);
                // Built only once; later calls reuse it even if the path now resolves differently.
                if (_transport == null)
                {
                    _transport = pathResolver.GetTransport(resolvedSocketPath);
                }

                // Skip if already bound
                if (_transport.Bound())
                {
                    // Prevents a second start from running another accept loop on the same
                    // transport.
                    return;
                }

                var combinedToken = CancellationTokenSource.CreateLinkedTokenSource(token, _lifecycleTokenSource.Token).Token;
                _transport.Listen(resolvedSocketPath);
                
                // The loop is not awaited; only a fault reaches this continuation, which logs it
                // and passes the innermost exception to the handler, while cancellation goes
                // unreported.
                _ = StartListener(combinedToken).ContinueWith(t =>
                {
                    logger.LogError(t.Exception, "Exception thrown while running IPC server at path {{{SocketPath}}}", resolvedSocketPath);
                    ipcExceptionHandler.Handle(t.Exception!.GetBaseException());
                }, TaskContinuationOptions.OnlyOnFaulted);
            }
            catch (Exception e)
            {
                // Setup errors go to the exception handler instead of escaping StartAsync.
                logger.LogError(e, "Exception thrown while starting IPC server at path {{{SocketPath}}}", resolvedSocketPath);
                ipcExceptionHandler.Handle(e);
            }
        }
        
        private async Task StartListener(CancellationToken token)
        {
            if (_transport == null)
            {
                throw new Microsoft.VisualBasic.CompilerServices.IncompleteInitialization();
            }

            // From here on, session refresh notices are broadcast through
            // SendRefreshSessionMessage.
            sessionRefreshNotifier.SubscribeToRefreshSession(SendRefreshSessionMessage);

            while (!token.IsCancellationRequested)
            {
                var connection = await _transport.AcceptAsync(messageHandler, transportCodec, logger, token);
                // Added before its task starts, so SendMessage can reach the client right away.
                _connections.Add(connection);
                logger.LogTrace("Client connected");
                // Serving each client on its own task frees the loop to accept again; the finally
                // removes the client whether handling ends normally or by exception.
                _ = Task.Run(async () =>
                {
                    using var _ = connection; // Dispose connection when done listening for messages
                    try
                    {
                        await connection.HandleUntilClosedAsync(token);
                    }
                    finally
                    {
                        RemoveConnection(connection);
                    }
                }, token);
            }
        }

        /// <summary>
        /// Queues a refreshAuthSession message with a new GUID id and an empty body to all clients;
        /// with none connected SendMessage throws and nothing is logged.
        /// </summary>
        public void SendRefreshSessionMessage()
        {
            var refreshMessage = new IpcMessage
            {
                id = Guid.NewGuid().ToString(),
                type = "refreshAuthSession",
                body = new JsonObject()
            };
            SendMessage(refreshMessage);
            logger.LogInformation("Added session refresh message to SDK messages");
        }

        /// <summary>
        /// Synchronized locks the instance, so sending, removal and disposal never overlap. Sending
        /// works on a snapshot, and an empty snapshot throws.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void SendMessage(IpcMessage message)
        {
            var clientCopy = _connections.ToList();
            if (clientCopy.Count == 0)
            {
                throw new Exception("No clients connected");
            }
            
            foreach (TransportHandler client in clientCopy)
            {
                client.AddOutgoingMessage(message);
            }
        }
        
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void RemoveConnection(TransportHandler transportHandler)
        {
            _connections.Remove(transportHandler);
        }

        /// <summary>
        /// A second call returns at once. Handlers are only dropped from the set, not disposed
        /// here; each is disposed by its own task once it finishes.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Dispose()
        {
            if (_lifecycleTokenSource.IsDisposed)
            {
                return;
            }

            // Cancel tasks
            _lifecycleTokenSource.Cancel();
            
            // Forget all client connections
            _connections.Clear();
            
            // Close transport
            _transport?.Dispose();
            
            // This doesn't necessarily need to happen last - but it needs to happen eventually
            _lifecycleTokenSource.Dispose();
        }
    }

    /// <summary>
    /// Extension variant: takes the resolver and message handler registered under the Ext key, and
    /// fixes the rest to an IpcPlainCodec, a NullSessionRefreshNotifier and an
    /// IpcExceptionSwallower.
    /// </summary>
    public class ExtensionIpcServer : SuiteIpcServer
    {
        public ExtensionIpcServer(
                AppConfig appConfig,
                [KeyFilter("Ext")] IIpcPathResolver pathResolver,
#pragma warning disable CA1416
                [KeyFilter("Ext")] IMessageHandler messageHandler,
                ILogger<ExtensionIpcServer> logger) :
            base(appConfig,
                    pathResolver,
                    messageHandler,
                    new IpcPlainCodec(logger),
                    new NullSessionRefreshNotifier(),
                    new IpcExceptionSwallower(),
                    logger)
        {
        }
    }
}
