/*
 * Carries an optional upload limit in megabits per second, which JSON may omit.
 */
using Newtonsoft.Json;

namespace ServiceApi;

public record SetMaxUploadMegabitsPerSecondMessageBody {
    [JsonProperty(Required = Required.Default)]
    public int? LimitMbps { get; init; }
}
