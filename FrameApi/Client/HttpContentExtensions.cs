namespace FrameApi.Client;

public static class HttpContentExtensions
{
    public static T WithLength<T>(this T content, long length) where T : HttpContent
    {
        content.Headers.ContentLength = length;
        return content;
    }

    public static T WithHeaders<T>(this T content, Dictionary<string, string> headers) where T : HttpContent
    {
        // Headers that cannot be added are skipped without an error. The same instance is returned
        // so calls can be chained.
        foreach (var header in headers) content.Headers.TryAddWithoutValidation(header.Key, header.Value);
        return content;
    }
}
