namespace FrameApi.Client;

/// <summary>
/// When Frame.io returns an unexpected response, or the expected information is
/// missing from the response.
/// </summary>
public class BadResponseException : Exception
{
    public BadResponseException()
        : base() { }

    public BadResponseException(string message)
        : base(message) { }

    /// <summary>
    /// Keeps the underlying failure as InnerException so its cause is not lost.
    /// </summary>
    public BadResponseException(string message, Exception inner)
        : base(message, inner) { }
}
