/*
 * Slash command that ends the CLI by asking its command context to exit.
 */
using OpenTap;

namespace OpenTap.Ai.Cli;

[Display("exit", Description: "Exit the CLI")]
public sealed class ExitCommand : ISlashCommand
{
    public Task ExecuteAsync(SlashCommandContext context, CancellationToken cancellationToken)
    {
        // A cancelled token throws before the exit request is made.
        cancellationToken.ThrowIfCancellationRequested();
        context.RequestExit();
        return Task.CompletedTask;
    }
}
