using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace FileSystemDataGateway.Metadata.Synchronization;

/// <summary>
/// A message according to the <a href="https://hexdocs.pm/phoenix/Phoenix.Socket.Message.html">Phoenix properties.</a>
/// </summary>
internal abstract record PhoenixMessage
{
    /// <summary>
    /// The message reply received as a result of a subscribe attempt.
    /// </summary>
    /// <param name="Status">
    /// The status returned by the subscribe request (e.g. ok, error).
    /// </param>
    public record SubscribeReply(string Status) : PhoenixMessage;
    
    public record AssetUpdated(string ParentId, string Id) : PhoenixMessage;
    /// <summary>
    /// Built from the "drain" event alone. Its payload is never read.
    /// </summary>
    public record Drain : PhoenixMessage;
    public record BridgeResponse(string Token) : PhoenixMessage;
    
    /// <param name="MessageType">
    /// Name of unknown message. Name comes from received raw phoenix message's `event`. 
    /// </param>
    public record Unknown(string MessageType) : PhoenixMessage;
    /// <summary>
    /// Keeps the full raw text, not just the event name.
    /// </summary>
    public record Invalid(string RawMessage) : PhoenixMessage;
}

[SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Local", Justification = "It is used by the deserializer")]
internal static class PhoenixProtocol
{
    /// <summary>
    /// Settings that can help deserialize the snake case values that Phoenix sends, e.g. `parent_field`.
    /// This is not needed for authentication bridge as it does not follow the typical phoenix protocol.  
    /// </summary>
    private static readonly JsonSerializerSettings PhoenixSerializerSettings = new()
    {
        ContractResolver = new DefaultContractResolver
        {
            NamingStrategy = new SnakeCaseNamingStrategy()
        }
    };
    
    /// <summary>
    /// The payload of the response to a "subscribe" message received from the phoenix host.
    /// </summary>
    /// <param name="Status">
    /// The status of the reply, e.g. "ok" or "error".
    /// </param>
    private record SubscribeReplyPayload
    {
        public required string Status { get; init; }
    }
    
    /// <summary>
    /// The payload of the "assets updated" message received from the host when assets are updated.
    /// </summary>
    private record AssetsUpdatedPayload
    {
        public required string Id { get; init; }
        public required string ParentId { get; init; }
    }

    /// <summary>
    /// The payload of the response to a request to authenticate a websocket connection.
    /// <param name="Token">The token to use with the websocket connection.</param>
    /// </summary>
    private record BridgeResponsePayload
    {
        public required string Token { get; init; }
    }
        
    public static PhoenixMessage Parse(string message)
    {
        // Any JSON that is not an array, or malformed text, throws here instead of producing
        // Invalid. Only a literal null or an array whose length is not 5 becomes Invalid.
        var parts = JsonConvert.DeserializeObject<object[]>(message);
        if (parts == null) return new PhoenixMessage.Invalid(message);
        if (parts.Length != 5) return new PhoenixMessage.Invalid(message);
        // The array is read positionally: index 3 holds the event name and index 4 the payload.
        // The first three elements are ignored.
        var messageType = parts[3]?.ToString();
        if (messageType == null) return new PhoenixMessage.Invalid(message);
        // The payload is turned back into JSON so it can be read into a typed record with the
        // snake-case settings, e.g. parent_id into ParentId.
        var bodyJson = JsonConvert.SerializeObject(parts[4]);

        // A null or mismatched payload becomes Invalid for assets_updated and bridge_response. For
        // phx_reply it becomes the status "error".
        return messageType switch
        {
            "phx_reply"        => new PhoenixMessage.SubscribeReply(
                JsonConvert.DeserializeObject<SubscribeReplyPayload>(bodyJson, PhoenixSerializerSettings)?.Status ?? "error"),
            "assets_updated"   => JsonConvert.DeserializeObject<AssetsUpdatedPayload>(
                bodyJson, PhoenixSerializerSettings) is {} body ? new PhoenixMessage.AssetUpdated(body.ParentId, body.Id) :
                new PhoenixMessage.Invalid(message),
            "drain"            => new PhoenixMessage.Drain(),
            "bridge_response"  => JsonConvert.DeserializeObject<BridgeResponsePayload>(
                bodyJson, PhoenixSerializerSettings) is {} body ? new PhoenixMessage.BridgeResponse(body.Token) :
                new PhoenixMessage.Invalid(message),
            _                  => new PhoenixMessage.Unknown(messageType)
        };
    }
    
    /// <summary>
    /// Elements are written in the order Parse reads them, with the event at index 3 and the body
    /// at index 4. The body uses default serializer settings, not snake case.
    /// </summary>
    public static string CreateMessage(string connectionId, string messageId, string channel, string eventName, object body)
    {
        return JsonConvert.SerializeObject(new object[] { connectionId, messageId, channel, eventName, body });
    }
}
