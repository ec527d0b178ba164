/*
 * Gives any IMetadataStreamClient a best-effort shutdown: DisconnectAsync is bounded by a timeout
 * (2 s unless given), any exception from it is swallowed, and Dispose runs in finally whether
 * disconnect succeeded, failed or timed out.
 */
namespace FileSystemDataGateway.Metadata.Synchronization;

public static class MetadataStreamClientExtensions
{
    public static async Task ShutdownAndDisposeAsync(
        this IMetadataStreamClient client,
        TimeSpan? disconnectTimeout = null
    )
    {
        try
        {
            using var timeout = new CancellationTokenSource(
                disconnectTimeout ?? TimeSpan.FromSeconds(2)
            );
            await client.DisconnectAsync(timeout.Token);
        }
        catch (Exception)
        {
            // nop-op
        }
        finally
        {
            client.Dispose();
        }
    }
}
