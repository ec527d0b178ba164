/*
 * Keeps one websocket subscription alive on a project's channel and survives server-sent Drain
 * messages by handing over to a second socket. TryStartAsync builds connection info from the auth
 * session and connects through the Phoenix factory. It then sends phx_join and waits for the
 * subscribe reply, which OnMessage delivers to a TaskCompletionSource, before expiring and
 * refreshing the metadata read cache. OnMessage routes asset updates to the message router. A
 * Drain creates ReconnectionState and runs HandleDrainAsync, which subscribes a new socket, sends
 * a bridge message with a random token, and waits until both sockets echo it before swapping
 * clients; any failure there calls Stop, ending streaming altogether.
 */
using Auth;
using ConfigurationSupport;
using FileSystemDataGateway.Drives;
using FileSystemDataGateway.Metadata.Cache;
using Microsoft.Extensions.Logging;
using Prelude;

namespace FileSystemDataGateway.Metadata.Synchronization;

public interface IMetadataStreaming : IDisposable
{
    /// <summary>
    /// Defaults used when no timeout is passed: 10 s to get a subscribe reply, and 60 s for both
    /// bridge responses.
    /// </summary>
    static readonly TimeSpan DefaultSubscribeTimeout = TimeSpan.FromSeconds(10);
    static readonly TimeSpan DefaultBridgeTimeout = TimeSpan.FromSeconds(60);

    Task<bool> TryStartAsync(CancellationToken token);
    void Stop();
    bool IsActive { get; }
}

/// <summary>
/// Coordinator of metadata synchronization using streaming over a websocket connection
/// </summary>
public sealed class MetadataStreaming(
    AppConfig appConfig,
    DriveConfig driveConfig,
    IAssetCacheLifecycleConfig assetCacheLifecycleConfig,
    IAuthSessionRepository authSessionRepository,
    IMetadataReadCache metadataReadCache,
    IMetadataStreamingMessageRouter messageRouter,
    IPhoenixConnectionFactory phoenixConnectionFactory,
    ILogger<MetadataStreaming> logger,
    TimeSpan? subscribeTimeout = null,
    TimeSpan? bridgeTimeout = null
) : IMetadataStreaming
{
    private readonly TimeSpan _subscribeTimeout = subscribeTimeout ?? IMetadataStreaming.DefaultSubscribeTimeout;
    private readonly TimeSpan _bridgeTimeout = bridgeTimeout ?? IMetadataStreaming.DefaultBridgeTimeout;

    /// <summary>
    /// The socket currently used for streaming. It is null while stopped and replaced by SwapClient
    /// after a successful drain handshake.
    /// </summary>
    private PhoenixConnection _client;
    /// <summary>
    /// Kept after start so HandleDrainAsync opens the replacement socket with the same URL, token
    /// and preview environment.
    /// </summary>
    private WebSocketConnectionInfo _connectionInfo;

    // Reconnection state — non-null while a Drain drives a paired-socket handshake.
    private ReconnectionState _reconnectionState;

    /// <summary>
    /// Completed by OnMessage on the receive thread; RunContinuationsAsynchronously keeps awaiting
    /// code from running inline inside that callback. It is replaced on every start so an earlier
    /// result cannot mark a new attempt as subscribed.
    /// </summary>
    private TaskCompletionSource<bool> _subscribedTaskCompletionSource = new(
        TaskCreationOptions.RunContinuationsAsynchronously
    );

    private string Channel => $"mounted_storage:{driveConfig.ProjectId}";

    /// <summary>
    /// An open socket whose join was answered with a non-ok status, or is still unanswered, counts
    /// as inactive.
    /// </summary>
    public bool IsActive =>
        _client is { IsOpen: true }
        && _subscribedTaskCompletionSource.Task is { IsCompletedSuccessfully: true, Result: true };

    public void Dispose()
    {
        _client?.Dispose();
    }

    public async Task<bool> TryStartAsync(CancellationToken token)
    {
        try
        {
            if (IsActive)
            {
                return true;
            }

            // While a drain handshake is running, start reports success without touching anything,
            // so the handshake's sockets are not disposed underneath it.
            if (_reconnectionState is not null)
            {
                return true;
            }

            logger.LogInformation("Starting metadata streaming");

            // A leftover client that is not active is disposed at once, without a close handshake,
            // before a new one is opened.
            CleanupBeforeStart();

            // Without an auth session there is no token to connect with, so start fails without
            // opening a socket.
            var authSession = await authSessionRepository.TryGetAuthSessionAsync();
            if (authSession == null)
            {
                logger.LogInformation("Failed to start metadata streaming: no auth session");
                return false;
            }

            _connectionInfo = new WebSocketConnectionInfo
            {
                Url = appConfig.FrameApiWebsocketUrl,
                AuthToken = authSession!.AccessToken,
                FramePreviewEnvironment = appConfig.FramePreviewEnvironment,
            };

            // Must be reset before connecting so the join reply for this attempt completes this
            // instance and not a stale one.
            _subscribedTaskCompletionSource = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously
            );
            _client = await ConnectAndSubscribeAsync(
                _connectionInfo,
                OnMessage,
                _subscribedTaskCompletionSource,
                token
            );
            // Null means the server answered the join with a non-ok status; timeouts and
            // connection errors instead throw into the catch below.
            if (_client is null)
            {
                logger.LogError("Failed to start metadata streaming, did not subscribe.");
                return false;
            }

            // The cache is expired and refreshed only after the subscription is confirmed.
            metadataReadCache.ExpireOlderThan(assetCacheLifecycleConfig.StreamingDisabledMaxAge);
            await metadataReadCache.RefreshForPollingAsync(null, token);

            logger.LogInformation("Started metadata streaming");
            return true;
        }
        catch (Exception e)
        {
            // Any exception, including a subscribe timeout or cancellation, stops streaming and is
            // reported as false rather than rethrown.
            Stop();
            logger.LogError(e, "Failed to start metadata streaming");
            return false;
        }
    }

    /// <summary>
    /// Does not clear _reconnectionState. The cancelled handshake clears it in its catch block and
    /// then calls Stop again, which finds no client.
    /// </summary>
    public void Stop()
    {
        logger.LogInformation("Stopping metadata streaming");

        // Cancel any in-flight reconnection first so its CTS-pegged waits unwind and don't try to swap a dead socket.
        _reconnectionState?.Cts.Cancel();

        if (_client is not null)
        {
            // The field is cleared before the background shutdown so IsActive turns false at once.
            var client = _client;
            _client = null;

            // Shut down in the background, if not it can hang on shutdown and slow down the unmount process
            _ = Task.Run(() => client.ShutdownAndDisposeAsync());
        }

        logger.LogInformation("Stopped metadata streaming");
    }

    /// <summary>
    /// Runs on the receive loop of whichever socket delivered the message: the old socket calls it
    /// directly and the new one calls it through OnReconnectMessage. During a handshake, updates
    /// from both sockets therefore reach the router.
    /// </summary>
    private void OnMessage(string message)
    {
        var parsed = PhoenixProtocol.Parse(message);
        switch (parsed)
        {
            case PhoenixMessage.SubscribeReply subscribeReply:
                // TrySetResult ignores a second reply once the source is complete, so duplicate
                // join replies change nothing.
                if (subscribeReply.Status == "ok")
                {
                    logger.LogTrace("Subscribed to channel {}", Channel);
                    // Reconnect path's SubscribeTcs is the one that matters during a handshake; the initial join uses the original TCS.
                    (_reconnectionState?.SubscribeTcs ?? _subscribedTaskCompletionSource).TrySetResult(
                        true
                    );
                }
                else
                {
                    logger.LogError(
                        "Failed to subscribe to channel {Channel}: {status}",
                        Channel,
                        subscribeReply.Status
                    );
                    (_reconnectionState?.SubscribeTcs ?? _subscribedTaskCompletionSource).TrySetResult(
                        false
                    );
                }

                break;

            case PhoenixMessage.AssetUpdated update:
                logger.LogTrace("Asset updated: {}", update);
                messageRouter.RouteUpdate(update.ParentId, update.Id);
                break;

            // Only one handshake runs at a time. The state is set here, before the background task
            // starts, so a second Drain arriving meanwhile is ignored.
            case PhoenixMessage.Drain:
                if (_reconnectionState is not null)
                {
                    logger.LogTrace("Drain received while already reconnecting, ignoring");
                    break;
                }

                logger.LogTrace("Drain received, starting reconnection");
                _reconnectionState = new ReconnectionState();
                _ = Task.Run(() => HandleDrainAsync(_reconnectionState));
                break;

            case PhoenixMessage.BridgeResponse response:
                logger.LogTrace(
                    "Bridge message response received on old client, token [{}]",
                    response.Token
                );
                // Before the bridge token is generated, or when no handshake is running, the
                // expected token is null, and a response carrying a real token matches nothing.
                if (response.Token == _reconnectionState?.ExpectedBridgeToken)
                {
                    _reconnectionState.OldSocketBridgeTcs.TrySetResult(true);
                }

                break;

            case PhoenixMessage.Unknown unhandled:
                logger.LogDebug("Received unknown message {}", unhandled.MessageType);
                break;

            // ignore invalid messages (they are simply logged)
            case PhoenixMessage.Invalid invalid:
                logger.LogError("Received invalid message {}", invalid.RawMessage);
                break;
        }
    }

    /// <summary>
    /// Runs the paired-socket handshake. Opens a new websocket and asks both sockets to agree on the disconnect time.
    ///
    /// A timeout will <see cref="Stop"/> the entire metadata streaming, esentially unmounting.
    /// </summary>
    private async Task HandleDrainAsync(ReconnectionState reconnectionState)
    {
        logger.LogTrace("Starting reconnection handshake");
        PhoenixConnection newClient = null;
        try
        {
            // The new socket reports its join to SubscribeTcs; while _reconnectionState is set,
            // OnMessage routes subscribe replies there too.
            newClient = await ConnectAndSubscribeAsync(
                _connectionInfo,
                msg =>
                {
                    // This callback stays attached after the swap, so later bridge responses
                    // carrying the same token are still absorbed here instead of reaching
                    // OnMessage.
                    OnReconnectMessage(msg, reconnectionState);
                },
                reconnectionState.SubscribeTcs,
                reconnectionState.Cts.Token
            );

            if (newClient is null)
            {
                logger.LogError("Reconnection failed: new socket did not subscribe");
                // Clearing the state before Stop lets a later TryStartAsync run again and sends
                // future subscribe replies back to the main source.
                _reconnectionState = null;
                Stop();
                return;
            }

            // The token is set before sending so the reply on either socket can be recognised;
            // both sides wait for this same value.
            reconnectionState.ExpectedBridgeToken = Guid.NewGuid().ToString();
            await newClient.SendMessageAsync(
                Channel,
                "bridge",
                new
                {
                    token = reconnectionState.ExpectedBridgeToken,
                },
                reconnectionState.Cts.Token
            );

            logger.LogTrace("Bridge message sent, awaiting bridge_response on both sockets");

            // Both sockets must echo the token within the bridge timeout (60 s by default). Stop
            // cancelling Cts ends the wait early with an exception.
            await Task.WhenAll(
                    reconnectionState.OldSocketBridgeTcs.Task,
                    reconnectionState.NewSocketBridgeTcs.Task
                )
                .WaitAsync(_bridgeTimeout, reconnectionState.Cts.Token);

            logger.LogInformation("Reconnection handshake complete");

            // The new client is installed before the state is cleared, so streaming is never left
            // without a client between the two steps.
            SwapClient(newClient);
            _reconnectionState = null;
        }
        catch (Exception e)
        {
            logger.LogError(e, "Reconnection handshake failed");
            // Don't have a new connection, just stop everything
            if (newClient is not null)
            {
                await newClient.ShutdownAndDisposeAsync();
            }

            _reconnectionState = null;
            Stop();
        }
    }

    /// <summary>
    /// Handles messages on the new client while a reconnection is in-flight.   <br/>
    /// A bridge_response carrying the expected token completes the new socket's side of the handshake.<br/>
    /// All other messages are handled as usual.
    /// </summary>
    private void OnReconnectMessage(string message, ReconnectionState reconnectionState)
    {
        if (reconnectionState.ExpectedBridgeToken is not null
            && PhoenixProtocol.Parse(message) is PhoenixMessage.BridgeResponse response)
        {
            var token = response.Token;
            logger.LogInformation("Bridge message response received on new client, token [{}]", token);

            if (token == reconnectionState.ExpectedBridgeToken)
            {
                reconnectionState.NewSocketBridgeTcs.TrySetResult(true);
                return;
            }
        }

        OnMessage(message);
    }

    /// <summary>
    /// Returns the subscribed client, or null when the join reply is not ok. It throws on connect
    /// errors, on cancellation, or when no reply arrives within the subscribe timeout (10 s by
    /// default).
    /// </summary>
    private async Task<PhoenixConnection> ConnectAndSubscribeAsync(
        WebSocketConnectionInfo connectionInfo,
        Action<string> onMessage,
        TaskCompletionSource<bool> subscribedTcs,
        CancellationToken token
    )
    {
        PhoenixConnection client = null;
        try
        {
            client = await phoenixConnectionFactory.ConnectAsync(connectionInfo, onMessage, token);
            // The join carries an empty payload; its reply arrives through the receive callback,
            // and OnMessage completes subscribedTcs.
            await client.SendMessageAsync(Channel, "phx_join", new { }, token);

            var subscribed = await subscribedTcs.Task.WaitAsync(_subscribeTimeout, token);
            if (subscribed)
            {
                return client;
            }

            await client.ShutdownAndDisposeAsync();
            return null;
        }
        catch (Exception)
        {
            // The partly set-up client is shut down in the background so the exception reaches the
            // caller without waiting on the close.
            if (client is not null)
            {
                _ = Task.Run(() => client.ShutdownAndDisposeAsync());
            }

            throw;
        }
    }

    private void SwapClient(PhoenixConnection newClient)
    {
        var oldClient = _client;
        _client = newClient;
        if (oldClient is not null)
        {
            logger.LogDebug("Swap finished, shutting down old client");
            _ = Task.Run(() => oldClient.ShutdownAndDisposeAsync());
        }
    }

    /// <summary>
    /// Reached only when TryStartAsync found no active client and no handshake, so any client here
    /// is stale, such as a closed socket or one whose join failed.
    /// </summary>
    private void CleanupBeforeStart()
    {
        if (_client is null)
        {
            return;
        }

        var client = _client;
        logger.LogError("Stream client state ({State}), disposing...", client?.State.ToString());
        _client = null;
        client?.Dispose();
    }

    /// <summary>
    /// Per-handshake state, created for each Drain and captured by HandleDrainAsync and the new
    /// socket's callback. Stop cancels Cts, and SubscribeTcs receives the new socket's join result.
    /// The two bridge sources complete when the old and the new socket each echo
    /// ExpectedBridgeToken, which stays null until the bridge message is sent.
    /// </summary>
    private sealed class ReconnectionState
    {
        public readonly CancellationTokenSource Cts = new();
        public readonly TaskCompletionSource<bool> SubscribeTcs = new(
            TaskCreationOptions.RunContinuationsAsynchronously
        );
        public readonly TaskCompletionSource<bool> OldSocketBridgeTcs = new(
            TaskCreationOptions.RunContinuationsAsynchronously
        );
        public readonly TaskCompletionSource<bool> NewSocketBridgeTcs = new(
            TaskCreationOptions.RunContinuationsAsynchronously
        );
        public string ExpectedBridgeToken;
    }
}
