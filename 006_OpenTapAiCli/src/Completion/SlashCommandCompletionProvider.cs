/*
 * Offers every built-in slash command, unfiltered, when the whole input is a single slash-prefixed
 * word with the cursor at its end.
 */
using OpenTap;

namespace OpenTap.Ai.Cli.Completion;

[Display("Slash Commands", "Completion candidates for REPL slash commands.")]
public sealed class SlashCommandCompletionProvider : ICompletionProvider
{
    private readonly IReadOnlyList<CompletionCandidate> commands;

    internal static IReadOnlyList<CompletionCandidate> Commands => SlashCommands.BuiltIns;

    public SlashCommandCompletionProvider()
        : this(Commands)
    {
    }

    internal SlashCommandCompletionProvider(IReadOnlyList<CompletionCandidate> commands)
    {
        this.commands = commands;
    }

    public ValueTask<CompletionCandidates?> GetCandidatesAsync(CompletionContext context, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Returns null unless the cursor sits at the end of non-empty, whitespace-free text
        // starting with '/'; for example "/he" with cursor 3 yields span 0..3 and the full list,
        // while "/help x" yields null.
        if (context.CursorPosition != context.Text.Length ||
            context.Text.Length == 0 ||
            context.Text[0] != '/' ||
            context.Text.Any(char.IsWhiteSpace))
            return ValueTask.FromResult<CompletionCandidates?>(null);

        return ValueTask.FromResult<CompletionCandidates?>(
            new CompletionCandidates(0, context.Text.Length, commands));
    }
}
