/*
 * Finds completion providers and picks the first one whose answer fits the cursor. Discover builds
 * a lazily created provider for each creatable ICompletionProvider type, ordered by display name;
 * GetCandidatesAsync walks them in that order, skips those that fail, and returns the first batch
 * that Match accepts. Match checks the batch's replacement range against the context, then filters
 * candidates and ranks them with Score.
 */
using OpenTap.Ai.Cli.Tui.Components;

namespace OpenTap.Ai.Cli.Completion;

internal static class CompletionProviders
{
    private static readonly TraceSource Log = OpenTap.Log.CreateSource("AI Completion");

    /// <summary>
    /// Order is display name case-insensitively, then type name ordinally. The slash command
    /// provider is built with the given commands, or the built-ins when none are given; other types
    /// go through CreateInstance. Creation waits until a provider is first asked, so a constructor
    /// error surfaces inside GetCandidatesAsync and is logged there.
    /// </summary>
    internal static IReadOnlyList<Lazy<ICompletionProvider>> Discover(
        IReadOnlyList<CompletionCandidate>? commands = null)
        => [.. TypeData.GetDerivedTypes<ICompletionProvider>()
            .Where(type => type.CanCreateInstance)
            .OrderBy(type => type.GetDisplayAttribute().Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(type => type.Name, StringComparer.Ordinal)
            .Select(type => new Lazy<ICompletionProvider>(() => type.Name == typeof(SlashCommandCompletionProvider).FullName
                ? new SlashCommandCompletionProvider(commands ?? SlashCommands.BuiltIns)
                : (ICompletionProvider)type.CreateInstance()))];

    internal static async ValueTask<CompletionCandidates?> GetCandidatesAsync(
        IEnumerable<Lazy<ICompletionProvider>> providers,
        CompletionContext context,
        CancellationToken ct)
    {
        foreach (var lazyProvider in providers)
        {
            // Checked before each provider so a cancelled request stops between providers rather
            // than calling the next one.
            ct.ThrowIfCancellationRequested();
            try
            {
                var batch = await lazyProvider.Value.GetCandidatesAsync(context, ct).ConfigureAwait(false);
                ct.ThrowIfCancellationRequested();
                // A batch counts only if at least one candidate survives Match; otherwise the next
                // provider is tried. The raw batch is returned, not the matched list.
                if (Match(context, batch).Count > 0) return batch;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only this request's cancellation ends the walk; a cancellation from any other
                // token is treated as a provider failure and logged.
                throw;
            }
            catch (Exception ex)
            {
                Log.Debug($"Completion provider failed: {ex.Message}");
                Log.Debug(ex);
            }
        }

        return null;
    }

    internal static IReadOnlyList<CompletionCandidate> Match(CompletionContext context, CompletionCandidates? batch)
    {
        // The replacement range must end exactly at the cursor and lie within the text. Example:
        // text "git st", cursor 6, start 4, length 2 gives prefix "st"; length 1 would be
        // rejected.
        if (batch == null || batch.Candidates == null ||
            batch.ReplacementStart < 0 || batch.ReplacementStart > context.CursorPosition ||
            batch.ReplacementLength < 0 || context.CursorPosition > context.Text.Length ||
            batch.ReplacementLength != context.CursorPosition - batch.ReplacementStart)
        {
            return [];
        }

        var prefix = context.Text.Substring(batch.ReplacementStart, batch.ReplacementLength);
        // If any candidate already equals the typed prefix under the batch's comparison, the word
        // counts as complete and nothing is offered.
        if (batch.Candidates.Any(candidate =>
                string.Equals(candidate?.Text, prefix, batch.Comparison)))
            return [];

        // Drops null texts and texts or descriptions holding control characters, keeps the first
        // of each exact duplicate text, then sorts by score tuple; OrderBy is stable, so equal
        // scores keep provider order.
        return [.. batch.Candidates
            .Where(candidate => candidate?.Text != null && !candidate.Text.Any(char.IsControl) &&
                                candidate.Description?.Any(char.IsControl) != true)
            .DistinctBy(candidate => candidate.Text, StringComparer.Ordinal)
            .Select(candidate => (candidate, Score: Score(candidate.Text, prefix, batch.Comparison)))
            .Where(match => match.Score != null)
            .OrderBy(match => match.Score)
            .Select(match => match.candidate)];
    }

    /// <summary>
    /// Tier 0 is a prefix match, tier 1 a substring ranked by where it starts, tier 2 a subsequence
    /// where each rune of the query appears in order; null means no match. An empty query always
    /// scores tier 0.
    /// </summary>
    private static (int Tier, int Distance, int Start)? Score(string candidate, string query, StringComparison comparison)
    {
        if (candidate.StartsWith(query, comparison)) return (0, 0, 0);
        var containment = candidate.IndexOf(query, comparison);
        if (containment >= 0) return (1, 0, containment);
        var search = 0;
        var first = -1;
        foreach (var rune in query.EnumerateRunes())
        {
            var next = candidate.IndexOf(rune.ToString(), search, comparison);
            if (next < 0) return null;
            if (first < 0) first = next;
            search = next + rune.Utf16SequenceLength;
        }

        // Distance counts the skipped characters inside the matched span. Example: "status" with
        // "sts": s at 0, t at 1, s at 5, so search is 6 and the result is (2, 6 - 0 - 3 = 3, 0).
        return (2, search - first - query.Length, first);
    }
}
