/*
 * Identifies a drive by account id and project id inside messages.
 */
namespace ServiceApi;

public record DriveMessageBody {
    public required string AccountId { get; init; }
    public required string ProjectId { get; init; }
}
