/*
 * Pending-restart record stored in session items under Key. It holds the requesting tool-call ids,
 * a token, the session id and the working directory, each defaulting to empty. Get returns null
 * when the key is absent or holds another type.
 */
using OpenTap.Ai.Models;

namespace OpenTap.Ai.Cli;

// The CLI serializes this request into the session.
internal sealed record RestartRequest : ISessionSerializable
{
    internal const string Key = "OpenTap.Ai.Cli.Restart";
    public string[] CallIds { get; init; } = [];
    public string Token { get; init; } = "";
    public string SessionId { get; init; } = "";
    public string WorkingDirectory { get; init; } = "";

    internal static RestartRequest? Get(SessionContext context)
        => context.Items.TryGetValue(Key, out var value) ? value as RestartRequest : null;
}
