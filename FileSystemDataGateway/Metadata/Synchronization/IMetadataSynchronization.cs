/*
 * Metadata synchronization, started synchronously and stopped asynchronously.
 */
namespace FileSystemDataGateway.Metadata.Synchronization;

public interface IMetadataSynchronization
{
    void Start();

    Task StopAsync();
}
