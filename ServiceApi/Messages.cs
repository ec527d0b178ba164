/*
 * Defines record types for the API's request bodies and responses, with value equality and mostly
 * init-only members. Each success response derives from OkResponse and reports Ok as true;
 * ErrorResponse stands apart, reporting false alongside a code and reason.
 */
using System.Collections.Generic;

namespace ServiceApi
{
    public record SetProxySettingsMessageBody
    {
        public required string Url { get; init; }
        public required string Username { get; init; }
        public required string Password { get; init; }
    }

    public record AddPreCacheMessageBody
    {
        public required string[] Paths { get; init; }
    }

    public record OkResponse
    {
        /// <summary>
        /// Computed rather than stored, so every derived response reports true and no initializer
        /// can change it.
        /// </summary>
        public bool Ok { get { return true; } }
    }


    public record OpenFileOrFolderResponse : OkResponse
    {
        public required string Path { get; init; }
    }

    public record ErrorResponse
    {
        /// <summary>
        /// ErrorResponse does not inherit OkResponse, so it cannot be passed where an OkResponse is
        /// expected.
        /// </summary>
        public bool Ok { get { return false; } }
        public required int Code { get; init; }
        public required string Reason { get; init; }
    }

    public record GetStatusResponse : OkResponse
    {
        public string? MountPoint { get; init; } = null;
        public string? Status { get; init; } = null;
        /// <summary>
        /// Unlike the init-only members, these two have setters and can be filled in after
        /// construction.
        /// </summary>
        public string? UploadStatus { get; set; } = null;
        public double? DataRemainingToUploadMegabytes { get; set; }
    }

    public record GetErrorsResponse : OkResponse
    {
        public required IList<ErrorDetails> Errors { get; init; }
    }

    public record GetCacheStatusResponse: OkResponse
    {
        public required string Path { get; init; }
        public required double SizeLimitGB { get; init; }
        public required double OnDemandUsageGB { get; init; }
        public required double PreCacheUsageGB { get; init; }
        public required double FreeSpaceGB { get; init; }
    }

    public record GetPreCacheStatusResponse : OkResponse
    {
        public required IList<PreCacheEntryStatus> Entries { get; init; }
    }

    public record PreCacheEntryStatus : PreCacheEntry
    {
        /// <summary>
        /// Required yet nullable: every initializer must assign it explicitly, possibly to null;
        /// Path comes from PreCacheEntry.
        /// </summary>
        public required double? DownloadPercentage { get; init; } = null;
    }
    public record PreCacheEntry
    {
        public required string Path { get; init; }
    }
}
