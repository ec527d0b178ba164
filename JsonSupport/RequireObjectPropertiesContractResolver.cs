/*
 * Newtonsoft contract resolver that makes object members mandatory during deserialization, exposed
 * as one shared Instance.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace JsonSupport;

public class RequireObjectPropertiesContractResolver : DefaultContractResolver {
    private RequireObjectPropertiesContractResolver() { }

    protected override JsonObjectContract CreateObjectContract(Type objectType) {
        var result = base.CreateObjectContract(objectType);
        // Members without their own Required setting must be present and non-null.
        result.ItemRequired = Required.Always;
        return result;
    }

    public static RequireObjectPropertiesContractResolver Instance { get; } = new();
}
