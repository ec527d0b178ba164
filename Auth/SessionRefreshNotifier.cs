/*
 * Passes refresh requests to a single callback, where each subscription replaces the previous one;
 * the null variant ignores both calls.
 */
namespace Auth;

public interface ISessionRefreshNotifier
{
    public void SendRefreshSession();
    public void SubscribeToRefreshSession(Action callback);
}

public class SessionRefreshNotifier : ISessionRefreshNotifier
{
    private Action? _action;

    public void SendRefreshSession()
    {
        // With no subscriber nothing happens, so a waiting refresh times out.
        _action?.Invoke();
    }

    public void SubscribeToRefreshSession(Action action)
    {
        _action = action;
    }
}

public class NullSessionRefreshNotifier : ISessionRefreshNotifier
{
    public void SendRefreshSession()
    { }

    public void SubscribeToRefreshSession(Action callback)
    { }
}
