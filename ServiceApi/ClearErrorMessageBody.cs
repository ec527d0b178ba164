/*
 * Names a drive and a cutoff time in epoch milliseconds for clearing errors.
 */
namespace ServiceApi;

public record ClearErrorMessageBody {
    public required DriveMessageBody Drive { get; init; }
    public required long BeforeEpochMillis { get; init; }
}
