/*
 * Gives an action exclusive use of the terminal while input reading is paused. ReadInput checks
 * the borrowed flag under the same lock that RunAsync uses to set it, so a read cannot run while a
 * borrow is being set up. RunAsync calls suspend, awaits the action, then calls restore and clears
 * the flag even if restore throws.
 */
namespace OpenTap.Ai.Cli;

internal sealed class TerminalHandoff
{
    private readonly object gate = new();
    private bool borrowed;

    internal void ReadInput(Action read)
    {
        lock (gate)
        {
            if (!borrowed)
                read();
        }
    }

    internal async Task RunAsync(
        Action suspend,
        Action restore,
        Func<CancellationToken, Task> action,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(action);
        ct.ThrowIfCancellationRequested();
        lock (gate)
        {
            // A nested or concurrent borrow throws instead of waiting.
            if (borrowed)
                throw new InvalidOperationException("The terminal is already borrowed.");
            borrowed = true;
        }
        try
        {
            suspend();
            await action(ct).ConfigureAwait(false);
        }
        finally
        {
            try { restore(); }
            finally
            {
                lock (gate)
                    borrowed = false;
            }
        }
    }
}
