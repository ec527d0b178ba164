/*
 * Status of a metadata operation: pending, saved or failed.
 */
namespace FileSystemDataGateway.Metadata.Operations;

public enum OperationStatus
{
    Pending,
    Saved,
    Failed
}
