/*
 * Holds the one diagnostic descriptor that the analyzer reports and the code fix matches by id.
 */
using Microsoft.CodeAnalysis;

namespace CustomAnalyzers;

public static class Diagnostics
{
    /// <summary>
    /// Enabled by default as a warning; its Id is also the fix provider's only fixable id.
    /// </summary>
    public static readonly DiagnosticDescriptor Suite1001TaskCompletionSource = new DiagnosticDescriptor(
        "Suite1001",
        "TaskCompletionSource created with no creation options",
        "TaskCompletionSource created with no creation options",
        "CustomAnalyzers.Correctness",
        DiagnosticSeverity.Warning,
        true,
        "Use TaskCreationOptions.RunContinuationsAsynchronously.",
        "https://docs.example/services/Components/CustomAnalyzers/documentation/Suite1001.md");
}
