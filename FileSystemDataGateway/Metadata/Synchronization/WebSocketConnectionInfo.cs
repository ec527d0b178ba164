namespace FileSystemDataGateway.Metadata.Synchronization;

/// <summary>
/// Provides the information needed to connect to FrameIO's websocket.
/// </summary>
public record WebSocketConnectionInfo
{
    /// <summary>The URL of the websocket, e.g. ws://localhost:8080/socket.</summary>
    public required string Url { get; init; }
    
    /// <summary>
    /// The token from the authentication bridge that is used to auth the connection.
    /// </summary>
    public required string AuthToken { get; init; }
    
    /// <summary>
    /// Optional and null unless set. Unlike Url and AuthToken, it is not required.
    /// </summary>
    public string? FramePreviewEnvironment { get; init; }
}
