/*
 * Carries an optional download limit in megabits per second, which JSON may omit.
 */
using Newtonsoft.Json;

namespace ServiceApi;

public record SetMaxDownloadMegabitsPerSecondMessageBody {
    [JsonProperty(Required = Required.Default)]
    public int? LimitMbps { get; init; }
}
