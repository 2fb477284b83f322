/*
 * Completes the path word before the cursor. The part through its last slash is resolved against
 * the working directory, and every entry of that folder becomes a candidate: folders end in '/',
 * and the list is sorted ordinally. The text after the slash does not filter the list here.
 */
namespace OpenTap.Ai.Cli.Completion;

public sealed partial class PathCompletionProvider
{
    private static CompletionCandidates? GetCandidates(CompletionContext context, CancellationToken cancellationToken)
    {
        var text = context.Text[..context.CursorPosition];
        var start = text.LastIndexOfAny([' ', '\t', '\r', '\n']) + 1;
        var word = text[start..];
        // Only explicit paths (a separator in the word) are completed; a lone "/word" is a slash command.
        var slash = word.LastIndexOfAny(['/', Path.DirectorySeparatorChar]);
        // For "ls src/Mo" the word is "src/Mo", the slash is at 3 and the folder is "src/". When
        // "/help" is the first word its slash is at 0, so the result is null.
        if (slash < 0 || (start == 0 && word.StartsWith('/') && slash == 0)) return null;
        var folder = word[..(slash + 1)];
        var directory = new DirectoryInfo(PathInput.Resolve(folder, context.WorkingDirectory));
        if (!directory.Exists) return null;
        var candidates = new List<CompletionCandidate>();
        foreach (var entry in directory.EnumerateFileSystemInfos())
        {
            cancellationToken.ThrowIfCancellationRequested();
            candidates.Add(new CompletionCandidate(folder + entry.Name + (entry is DirectoryInfo ? "/" : "")));
        }
        // The replacement span is the whole word, from its start for its full length.
        return new CompletionCandidates(start, word.Length, candidates.OrderBy(c => c.Text, StringComparer.Ordinal).ToList());
    }
}
