/*
 * Keeps a running total of the byte counts passed to RecordRead.
 */
namespace FileSystemDataGateway.Memory;

public class StreamReadMonitor
{
    public long TotalBytesRead { get;  private  set;}

    public void RecordRead(long bytesRead)
    {
        TotalBytesRead += bytesRead;
    }
}
