/*
 * Pairs a change-notify subscription with the response sent for it.
 */
namespace SmbFileSystem.SmbCommands;

public record ChangeNotification
{
    public required ChangeNotifySubscription Subscription { get; set; }
    public required ChangeNotifyResponse Response { get; init; }
}
