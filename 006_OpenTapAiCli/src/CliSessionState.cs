/*
 * Holds state kept by the CLI for a session: a title and a restart-request tool handler. The
 * handler records the calling tool-call id in a RestartRequest stored in the session items and
 * sets SuspendAfterTools on the iteration context.
 */
using OpenTap.Ai.Models;

namespace OpenTap.Ai.Cli;

internal sealed class CliSessionState
{
    internal const string Key = "OpenTap.Ai.Cli.Session";
    internal volatile string Title = "";

    internal string RequestRestart(ToolCallContext context, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var items = context.IterationContext.Session.Items;
        var request = items.TryGetValue(RestartRequest.Key, out var value)
            ? value as RestartRequest ?? throw new InvalidOperationException("Invalid restart request state.")
            : new RestartRequest();
        // The with-copy appends this call id and keeps ids distinct by ordinal comparison, so
        // ["a"] plus "a" stays ["a"]. A value of another type under the key throws instead.
        items[RestartRequest.Key] = request with { CallIds = request.CallIds.Append(context.ToolCallId).Distinct(StringComparer.Ordinal).ToArray() };
        context.IterationContext.SuspendAfterTools = true;
        return "Restart pending.";
    }

}
