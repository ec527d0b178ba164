namespace ServiceApi;

/// <summary>
/// No-op implementation of IShellDispatcher for platforms where we don't support opening URLs.
/// </summary>
public class NoOpShellDispatcher : IShellDispatcher
{
	/// <summary>
	/// Ignores the URL, so callers get neither an error nor any sign that nothing opened.
	/// </summary>
	public void OpenUrl(string url)
	{
	}
}
