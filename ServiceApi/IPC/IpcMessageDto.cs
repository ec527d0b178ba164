/*
 * Message record with an id, a type and a JSON body; derived records copy all three through the
 * protected copy constructor.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Nodes;

namespace ServiceApi.IPC;

public record IpcMessage
{
    [SetsRequiredMembers]
    protected IpcMessage(IpcMessage original)
    {
        id = original.id;
        type = original.type;
        body = original.body;
    }

    public required string id { get; init; }
    public required string type { get; init; }
    public required JsonNode body { get; init; }
}
