/*
 * Reason reads the ReasonAttribute on the enum field named by the code. It returns "unknown_error"
 * when the value has no named field or the field lacks the attribute.
 */
using System.Reflection;

namespace FileSystemDataGateway.Errors;

public static class ErrorCodeExtensions
{
    public static string Reason(this ErrorCode code)
    {
        var member = typeof(ErrorCode).GetField(code.ToString());
        var attribute = member?.GetCustomAttribute<ReasonAttribute>();
        return attribute?.Reason ?? "unknown_error";
    }
}

[AttributeUsage(AttributeTargets.Field)]
public sealed class ReasonAttribute(string reason) : Attribute
{
    public string Reason { get; } = reason;
}
