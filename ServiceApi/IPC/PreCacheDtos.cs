/*
 * Carries per-path pre-cache progress in a status reply built on OkResponse; a percentage may be
 * null.
 */
using ConfigurationSupport;

namespace ServiceApi.IPC;

public record PreCacheEntryStatus
{
    public required string Path { get; init; }

    // 0-100
    public required double? DownloadPercentage { get; init; }
}

public record PreCacheStatusResponse : OkResponse
{
    public required IList<PreCacheEntryStatus> Entries { get; init; }
}
