/*
 * Deserializes JSON into T with Newtonsoft.Json, through a resolver that makes object members
 * required by default. Parse calls TryParse and turns a null result into an exception.
 */
using Newtonsoft.Json;

namespace JsonSupport;

public static class Json {
    public const Required Optional = Required.Default;

    public static T? TryParse<T>(string json) {
        var settings = new JsonSerializerSettings {
            ContractResolver = RequireObjectPropertiesContractResolver.Instance
        };

        return JsonConvert.DeserializeObject<T>(json, settings);
    }

    public static T Parse<T>(string json) {
        T? obj = TryParse<T>(json);

        // A JSON literal null yields null, so Parse throws and attaches the input text and type
        // name.
        if (obj is null)
            throw new JsonSerializationException("Failed to parse json value") {
                Data = {
                    ["json"] = json,
                    ["type"] = typeof(T).Name
                }
            };

        return obj;
    }
}
