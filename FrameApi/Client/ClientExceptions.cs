namespace FrameApi.Client;

/// <summary>
/// An upload failed in a way worth retrying against the same URL.
/// </summary>
public class RetrySameTargetException(string message) : Exception(message);

/// <summary>
/// Content could not be downloaded from its URL.
/// </summary>
public class DownloadException(string message) : Exception(message);

/// <summary>
/// The task must re-read the asset's state before it is tried again.
/// </summary>
public class TaskNeedsRestatException(string message, int count, bool forceRefresh, DateTimeOffset deadline, Exception inner)
    : Exception(message, inner)
{
    /// <summary>
    /// GetAssetContentsAsync sets Count to the forbidden responses seen so far in that call,
    /// ForceRefresh to false, and Deadline to ten minutes after the request started.
    /// </summary>
    public int Count { get; } = count;
    public bool ForceRefresh { get; } = forceRefresh;
    public DateTimeOffset Deadline { get; } = deadline;
}
