using Concurrency;
using Microsoft.Extensions.Logging;

namespace FileSystemDataGateway.Encryption;

public partial class FileNodeIdentityEncryptionKeyRepository
{
    /// <summary>
    /// Reads the persist queue until cancelled; each identity gets its key generated and stored at Frame in the
    /// background, at most <see cref="InitialSemaphoreCount"/> at a time.
    /// </summary>
    private async Task StartConsumers(CancellationToken token)
    {
        try
        {
            await foreach (var identity in _persistQueue.Reader.ReadAllAsync(token))
            {
                // The slot is taken before Task.Run, so the read loop waits while all slots are
                // busy, and unread identities stay in the queue.
                var slot = await _persistSemaphore.AcquireSlotAsync(token);
                // The task is started with CancellationToken.None, so once started it always runs
                // and releases its slot. The work itself still receives the token.
                _ = Task.Run(async () =>
                {
                    // Released when the task ends, whether the work succeeded or failed.
                    using var heldSlot = slot;
                    try
                    {
                        await GenerateAndPersistForIdentityAsync(identity, token);
                    }
                    catch (Exception e) when (!token.IsCancellationRequested)
                    {
                        _logger.LogError(e, "Failed to generate and persist the encryption key of fnid:{FileNodeId}", identity.FileNodeId);
                    }
                    catch (Exception)
                    {
                        // Cancelled: the drive is going away.
                    }
                }, CancellationToken.None);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }
}
