/*
 * Combines the metadata, opener, reader and writer interfaces into one type without adding
 * members.
 */
namespace FileSystemDataGateway;

public interface IFileSystem : IFileMetadata, IFileOpener, IFileReader, IFileWriter
{
}
