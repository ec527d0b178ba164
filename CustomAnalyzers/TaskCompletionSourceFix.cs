/*
 * Offers a code fix for Suite1001 reports. For each diagnostic whose span resolves to an argument
 * list, it registers an action that replaces that list with one passing
 * TaskCreationOptions.RunContinuationsAsynchronously. The analyzer reports at the empty argument
 * list, which is why the lookup expects an ArgumentListSyntax. The batch fixer lets a single "fix
 * all" correct every reported creation in the chosen scope.
 */
using System.Collections.Immutable;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CodeActions;
using Microsoft.CodeAnalysis.CodeFixes;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace CustomAnalyzers;

/// <summary>
/// Handles replacement of an empty TaskCompletionSource argument list with TaskCreationOptions.RunContinuationsAsynchronously.
/// </summary>
[ExportCodeFixProvider(LanguageNames.CSharp, Name = "TaskCompletionSourceFix")]
public class TaskCompletionSourceFix : CodeFixProvider
{
    public override ImmutableArray<string> FixableDiagnosticIds { get; } = ImmutableArray.Create(Diagnostics.Suite1001TaskCompletionSource.Id);

    public override FixAllProvider GetFixAllProvider()
    {
        // BatchFixer collects the registered fixes across the chosen scope and applies them
        // together.
        return WellKnownFixAllProviders.BatchFixer;
    }

    public sealed override async Task RegisterCodeFixesAsync(CodeFixContext context)
    {
        var root = await context.Document.GetSyntaxRootAsync(context.CancellationToken).ConfigureAwait(false);

        foreach (var diagnostic in context.Diagnostics)
        {
            var diagnosticSpan = diagnostic.Location.SourceSpan;
            // The analyzer reports at the `()` span, so this normally finds the argument list. Any
            // other node gets no fix.
            var node = root?.FindNode(diagnosticSpan);

            ArgumentListSyntax? arguments = node as ArgumentListSyntax;
            if (arguments != null)
            {
                context.RegisterCodeFix(
                    CodeAction.Create(
                        "Use TaskCreationOptions.RunContinuationsAsynchronously",
                        c => ReplaceWithCorrectTypeAsync(context.Document, arguments, c),
                        "ReplaceWithCorrectType"),
                    diagnostic);
            }
        }
    }

    /// <summary>
    /// Replace the argument list syntax with a new argument list passing TaskCreationOptions.RunContinuationsAsynchronously.
    /// </summary>
    /// <param name="document">Document to get the syntax root node of.</param>
    /// <param name="arguments">Argument List syntax used to replace via <see cref="SyntaxNodeExtensions.ReplaceNode{TRoot}(TRoot, SyntaxNode, SyntaxNode)"/>.</param>
    /// <param name="cancellationToken"></param>
    /// <returns>Updated document with new syntax root.</returns>
    private async Task<Document> ReplaceWithCorrectTypeAsync(Document document, ArgumentListSyntax arguments,
        CancellationToken cancellationToken)
    {
        // A null root returns the document unchanged, so the action leaves the code as it was.
        var root = await document.GetSyntaxRootAsync(cancellationToken);
        if (root == null)
        {
            return document;
        }

        // Builds `(TaskCreationOptions.RunContinuationsAsynchronously)` with a simple, unqualified
        // type name, so the result relies on that name resolving in the edited file.
        var newArguments = SyntaxFactory.ArgumentList(
            SyntaxFactory.SeparatedList(new List<ArgumentSyntax>
            {
                SyntaxFactory.Argument(
                    SyntaxFactory.MemberAccessExpression(SyntaxKind.SimpleMemberAccessExpression,
                        SyntaxFactory.IdentifierName("TaskCreationOptions"),
                        SyntaxFactory.Token(SyntaxKind.DotToken),
                        SyntaxFactory.IdentifierName("RunContinuationsAsynchronously")))
            }));

        // ReplaceNode finds `arguments` by node identity in this root. The rest of the creation
        // expression, including its type arguments, is kept.
        var newRoot = root.ReplaceNode(arguments, newArguments);
        return document.WithSyntaxRoot(newRoot);
    }
}
