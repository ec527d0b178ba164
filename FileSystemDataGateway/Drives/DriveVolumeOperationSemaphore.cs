/*
 * Wraps a single-slot semaphore so holders can share one mount/unmount lock.
 */
namespace FileSystemDataGateway.Drives;

public record DriveVolumeOperationSemaphore
{
    public SemaphoreSlim Semaphore { get; } = new (initialCount: 1);
}
