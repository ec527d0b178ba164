/*
 * Declares an internal contract exposing one read-only string PartId.
 */
namespace FileSystemDataGateway.ResumableUploads;

internal interface IResumablePart
{
    string PartId { get; }
}
