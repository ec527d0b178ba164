/*
 * Declares an internal replayer that takes one pending-op manifest and reports one of three
 * ReplayResult values: replayed, already replayed, or failed.
 */
using FileSystemDataGateway.Metadata;
using FileSystemDataGateway.Metadata.FileNodes;
using FileSystemDataGateway.PreCache;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace FileSystemDataGateway.ResumableUploads;

internal interface IResumablePendingOpReplayer
{
    ReplayResult TryReplay(IResumablePendingOpManifest manifest);
}

internal enum ReplayResult
{
    Replayed,
    AlreadyReplayed,
    Failed,
}
