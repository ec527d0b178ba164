/*
 * Declares a set-like contract over client id strings with add, decrement and membership test.
 */
#nullable enable
namespace FileSystemDataGateway.ResumableUploads;

public interface IResumableUploadClientIds
{
    void Add(string clientId);
    void Decrement(string clientId);
    bool Contains(string clientId);
}
