using OpenTap.Ai.Models;

namespace OpenTap.Ai.Cli;

/// <summary>Everything a slash command needs to report back: terminal output plus access to the live session.</summary>
public abstract class SlashCommandContext
{
    /// <summary>
    /// The text typed after the command name.
    /// </summary>
    public abstract string Arguments { get; }
    public abstract SessionContext Session { get; }

    /// <summary>
    /// Writes one line of command output to the terminal.
    /// </summary>
    public abstract void WriteLine(string text);

    /// <summary>
    /// Asks the host to end the session. Callers cannot rely on this stopping the process at the
    /// call.
    /// </summary>
    public abstract void RequestExit();

    /// <summary>
    /// Runs work that may stream directly to the terminal (for example a child <c>tap</c> process,
    /// which owns the shared interactive presenter while it runs). Live TUI surfaces are torn
    /// down before the work and restored afterwards.
    /// </summary>
    public abstract Task RunWithTerminalAsync(Func<CancellationToken, Task> action, CancellationToken cancellationToken);
}
