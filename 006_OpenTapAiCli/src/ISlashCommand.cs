/*
 * Contract for pluggable slash commands, run asynchronously with a command context.
 */
using System.Collections.Concurrent;
using OpenTap;

namespace OpenTap.Ai.Cli;

public interface ISlashCommand : ITapPlugin
{
    Task ExecuteAsync(SlashCommandContext context, CancellationToken cancellationToken);
}
