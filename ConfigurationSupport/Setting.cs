/*
 * Names a setting and carries a validator. When none is given, ValidateOk accepts every value.
 * ToString returns the name, so a setting formats as its name in messages.
 */
using System.Diagnostics.CodeAnalysis;

namespace ConfigurationSupport;

public record Setting(string Name, Setting.ValidateFn? Validate = null)
{
    public delegate bool ValidateFn(string? value, [NotNullWhen(false)] out string? errorMessage);

    private static readonly ValidateFn ValidateOk = (string? _, out string? errorMessage) =>
    {
        errorMessage = null;
        return true;
    };

    public readonly ValidateFn Validate = Validate ?? ValidateOk;

    public override string ToString() => Name;
}
