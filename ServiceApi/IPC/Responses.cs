/*
 * Reply bodies built on OkResponse: drives with an optional mount point and a status string plus
 * pre-cache paths for status queries, and an optional URL.
 */
using ConfigurationSupport;

namespace ServiceApi.IPC;

public record DriveResponse
{
    public string? MountPoint { get; init; }

    public required string Status { get; init; }
}

public record GetStatusResponse : OkResponse
{
    public required List<DriveResponse> Drives { get; init; }
    public required List<string> PreCachePaths { get; init; }
}

public record GetUrlResponse : OkResponse 
{
    public string? Url { get; init; }
}
