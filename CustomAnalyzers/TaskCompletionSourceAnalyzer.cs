using System.Collections.Immutable;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Diagnostics;

namespace CustomAnalyzers;

/// <summary>
/// Analyzes `new TaskCompletionSource&lt;T&gt;()` creation
/// </summary>
[DiagnosticAnalyzer(LanguageNames.CSharp)]
public class TaskCompletionSourceAnalyzer : DiagnosticAnalyzer
{
    public override ImmutableArray<DiagnosticDescriptor> SupportedDiagnostics { get; } = ImmutableArray.Create(
        Diagnostics.Suite1001TaskCompletionSource);

    public override void Initialize(AnalysisContext context)
    {
        // Generated code is skipped.
        context.ConfigureGeneratedCodeAnalysis(GeneratedCodeAnalysisFlags.None);
        context.EnableConcurrentExecution();
        // Covers both new TaskCompletionSource<T>() and a target-typed new().
        context.RegisterSyntaxNodeAction(Handle, SyntaxKind.ObjectCreationExpression, SyntaxKind.ImplicitObjectCreationExpression);
    }

    private static void Handle(SyntaxNodeAnalysisContext context)
    {
        if (context.Node is BaseObjectCreationExpressionSyntax expression &&
            IsTaskCompletionSourceCreationExpression(context.SemanticModel, expression, context.CancellationToken))
        {
            // Only an explicit empty argument list is reported. new TaskCompletionSource<int>() is
            // flagged, while new
            // TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously) is
            // not. An object initializer without parentheses has no ArgumentList and is not
            // reported either.
            if (expression.ArgumentList?.Arguments.Count == 0)
            {
                var diagnostic = Diagnostic.Create(Diagnostics.Suite1001TaskCompletionSource, expression.ArgumentList.GetLocation());
                context.ReportDiagnostic(diagnostic);
            }
        }
    }

    /// <summary>
    /// Checks whether an expression constructs a <see cref="TaskCompletionSource{TResult}"/>
    /// </summary>
    /// <param name="semanticModel">SemanticModel to use for resolving expression type symbol</param>
    /// <param name="expression">Expression syntax to checks</param>
    /// <param name="cancellationToken">Allow worker to cancel if attempting to do large amounts of work in the background</param>
    /// <returns><see langword="true"/> if the expression constructs a task, <see langword="false"/> if it does not.</returns>
    private static bool IsTaskCompletionSourceCreationExpression(SemanticModel semanticModel, BaseObjectCreationExpressionSyntax expression, CancellationToken cancellationToken)
    {
        var constructedType = semanticModel.GetTypeInfo(expression, cancellationToken).Type;
        // Name excludes type arguments, so this matches both the generic and the non-generic
        // TaskCompletionSource. The namespace check keeps out other types with the same name.
        return constructedType?.Name == "TaskCompletionSource"
               && constructedType.ContainingNamespace.ToDisplayString() == "System.Threading.Tasks";
    }
}
