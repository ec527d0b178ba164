/*
 * Identifies one part of an uploading file by its part index.
 */
using FileSystemDataGateway.Metadata;

namespace FileSystemDataGateway.Chunks;

public record PartKey(UploadingFile FileNodeIdentity, int PartIndex);
