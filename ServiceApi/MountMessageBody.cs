/*
 * Extends the drive identifiers with an optional compatibility flag and an optional drive letter;
 * JSON input may leave out either of them.
 */
using Newtonsoft.Json;

namespace ServiceApi;

public record MountMessageBody : DriveMessageBody {
    [JsonProperty(Required = Required.Default)]
    public required bool? IsWindowsCompatabilityRequested { get; init; }
    [JsonProperty(Required = Required.Default)]
    public string? MountPointDriveLetter { get; init; }
}
