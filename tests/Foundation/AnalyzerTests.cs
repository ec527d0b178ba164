/*
 * Runs TaskCompletionSourceAnalyzer over a small in-memory C# project, then applies
 * TaskCompletionSourceFix to the reported diagnostics one at a time. The project lives in an
 * AdhocWorkspace that references every trusted platform assembly. That lets the fixed source be
 * compiled afterwards and checked for errors.
 */
using System.Collections.Immutable;
using CustomAnalyzers;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CodeActions;
using Microsoft.CodeAnalysis.CodeFixes;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Diagnostics;
using Xunit;

namespace Tests.Foundation;

public class AnalyzerTests
{
    /// <summary>
    /// Only _c passes creation options, so _a and _b should be flagged. The target-typed new() on
    /// _b checks that both creation forms are handled.
    /// </summary>
    private const string Source = """
        using System.Threading.Tasks;
        class C
        {
            TaskCompletionSource _a = new TaskCompletionSource();
            TaskCompletionSource<int> _b = new();
            TaskCompletionSource _c = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        """;

    [Fact]
    public async Task Suite1001_FlagsCreationsWithoutOptions_AndTheFixPassesRunContinuationsAsynchronously()
    {
        using var workspace = new AdhocWorkspace();
        // TRUSTED_PLATFORM_ASSEMBLIES holds the runtime's framework assembly paths, joined by the
        // platform path separator. Referencing them all lets System.Threading.Tasks resolve in the
        // compilation.
        var references = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")!)
            .Split(Path.PathSeparator).Select(path => MetadataReference.CreateFromFile(path));
        var document = workspace.AddProject("P", LanguageNames.CSharp)
            .WithCompilationOptions(new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary))
            .WithMetadataReferences(references)
            .AddDocument("C.cs", Source);

        var diagnostics = await AnalyzeAsync(document.Project);
        Assert.Equal(2, diagnostics.Length);
        Assert.All(diagnostics, d => Assert.Equal("Suite1001", d.Id));

        // Each pass analyzes the current document again and fixes only its first diagnostic. After
        // two passes both flagged creations are rewritten, so the loop count must match the two
        // diagnostics asserted above.
        for (var i = 0; i < 2; i++)
        {
            var actions = new List<CodeAction>();
            var diagnostic = (await AnalyzeAsync(document.Project)).First();
            await new TaskCompletionSourceFix().RegisterCodeFixesAsync(
                new CodeFixContext(document, diagnostic, (action, _) => actions.Add(action), CancellationToken.None));
            var operations = await Assert.Single(actions).GetOperationsAsync(CancellationToken.None);
            // The fix yields a changed solution instead of editing in place. The document is
            // swapped for its counterpart in that solution before the next pass.
            document = operations.OfType<ApplyChangesOperation>().Single().ChangedSolution.GetDocument(document.Id)!;
        }

        Assert.Empty(await AnalyzeAsync(document.Project));
        var fixedText = (await document.GetTextAsync()).ToString();
        Assert.Contains("new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);", fixedText);
        Assert.Contains("_b = new(TaskCreationOptions.RunContinuationsAsynchronously);", fixedText);
        var compilation = await document.Project.GetCompilationAsync();
        // The rewritten code must also still compile, with no error-severity diagnostics.
        Assert.DoesNotContain(compilation!.GetDiagnostics(), d => d.Severity == DiagnosticSeverity.Error);
    }

    private static async Task<ImmutableArray<Diagnostic>> AnalyzeAsync(Project project)
    {
        var compilation = await project.GetCompilationAsync();
        // WithAnalyzers attaches only this analyzer, so GetAnalyzerDiagnosticsAsync returns its
        // diagnostics without the compiler's own.
        return await compilation!.WithAnalyzers([new TaskCompletionSourceAnalyzer()]).GetAnalyzerDiagnosticsAsync();
    }
}
