/*
 * Path completion provider that throws if cancellation is already requested, then computes
 * candidates synchronously through GetCandidates and returns them as an already-completed
 * ValueTask.
 */
using System.IO;
using OpenTap;

namespace OpenTap.Ai.Cli.Completion;

[Display("Paths", "File and directory candidates for explicit paths.")]
public sealed partial class PathCompletionProvider : ICompletionProvider
{
    public ValueTask<CompletionCandidates?> GetCandidatesAsync(CompletionContext context, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.FromResult(GetCandidates(context, cancellationToken));
    }
}
