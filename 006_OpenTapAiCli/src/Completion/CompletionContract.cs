/*
 * Data shapes for completion: a context with the input text, cursor and directory, and a result
 * naming the text span to replace plus candidates, compared case-insensitively by default.
 */
using OpenTap;

namespace OpenTap.Ai.Cli.Completion;

public sealed record CompletionContext(string Text, int CursorPosition, string WorkingDirectory);

public sealed record CompletionCandidates(
    int ReplacementStart,
    int ReplacementLength,
    IReadOnlyList<CompletionCandidate> Candidates)
{
    public System.StringComparison Comparison { get; init; } = System.StringComparison.OrdinalIgnoreCase;
}

public sealed record CompletionCandidate(string Text, string? Description = null);

public interface ICompletionProvider : ITapPlugin
{
    ValueTask<CompletionCandidates?> GetCandidatesAsync(CompletionContext context, CancellationToken cancellationToken);
}
