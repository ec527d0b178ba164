namespace ServiceApi;

public record ErrorDetails {
    public required string Type { get; init; }
    public required int Code { get; init; }
    public required string Reason { get; init; }
    public required string Path { get; init; }
    public required long DateEpochMs { get; init; }
}
