namespace FileSystemDataGateway.Memory;

public class StreamReadMonitor
{
    public long TotalBytesRead { get;  private  set;}

    public void RecordRead(long totalBytesRead)
    {
        TotalBytesRead += totalBytesRead;
    }
}
