/*
 * Size and last-modified pair that ResumableAssetRepository derives from a registered manifest.
 */
using System;

namespace FileSystemDataGateway.ResumableUploads;

public sealed record ResumableAssetMetadata(ulong FileSize, DateTimeOffset LastModified);
