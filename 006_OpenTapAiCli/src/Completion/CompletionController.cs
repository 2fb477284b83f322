/*
 * Keeps the editor's completion panel in step with its text. Each editor change takes a snapshot
 * with a revision number, cancels any request still running, and starts a background task that
 * asks the providers for candidates and hands them to the editor tagged with that revision. A
 * shared lock guards the last revision, the pending token source and the disposed flag, so older
 * or repeated snapshots are ignored and no request starts after disposal. Pending exposes the
 * latest task so callers can await it.
 */
using OpenTap;
using OpenTap.Ai.Cli.Tui.Components;

namespace OpenTap.Ai.Cli.Completion;

/// <summary>
/// Cancels stale completion requests on editor changes and publishes candidates to the editor's completion panel.
/// </summary>
internal sealed class CompletionController : IDisposable
{
    private readonly Editor _editor;
    private readonly Func<string> _workingDirectory;
    private readonly IReadOnlyList<Lazy<ICompletionProvider>> _providers;
    private readonly object _sync = new();
    private CancellationTokenSource? _pending;
    private bool _disposed;
    /// <summary>
    /// Starts below zero so a first snapshot with revision 0 or higher passes the revision check in
    /// Update.
    /// </summary>
    private long _revision = -1;

    internal Task Pending { get; private set; } = Task.CompletedTask;

    internal CompletionController(
        Editor editor,
        Func<string> workingDirectory,
        IReadOnlyList<Lazy<ICompletionProvider>> providers)
    {
        _editor = editor;
        _workingDirectory = workingDirectory;
        _providers = providers;
        editor.Changed += Update;
        // Runs once at construction so the panel reflects the current text without waiting for an
        // edit.
        Update();
    }

    private void Update()
    {
        // The snapshot is taken outside the lock, so concurrent calls can arrive out of order; the
        // revision check drops them, e.g. after revision 5 is handled a late 4 returns at once.
        var (revision, context) = _editor.GetCompletionSnapshot(_workingDirectory());
        lock (_sync)
        {
            if (_disposed || revision <= _revision) return;
            _revision = revision;
            CancelPending();
            // A null context means nothing to complete; the old request is already cancelled, so
            // Pending just becomes a finished task.
            if (context == null)
            {
                Pending = Task.CompletedTask;
                return;
            }

            _pending = new CancellationTokenSource();
            var ct = _pending.Token;
            Pending = Task.Run(async () =>
            {
                // Only cancellation of this request's own token is swallowed; any other exception
                // faults the Pending task.
                try
                {
                    var batch = await CompletionProviders.GetCandidatesAsync(_providers, context, ct);
                    // Checked again after the await so a result that lands after a newer edit
                    // cancelled it cannot overwrite newer completions.
                    ct.ThrowIfCancellationRequested();
                    _editor.SetCompletions(revision, batch);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                }
            });
        }
    }

    private void CancelPending()
    {
        if (_pending == null) return;
        var pending = _pending;
        // The field is cleared before cancelling so a token source is never cancelled twice; the
        // cancel and dispose are not awaited, so the lock is not held while they run.
        _pending = null;
        _ = CancelAndDisposeAsync(pending);
    }

    private static async Task CancelAndDisposeAsync(CancellationTokenSource pending)
    {
        try
        {
            await pending.CancelAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Cancellation errors are only logged; the finally block still disposes the token
            // source.
            Log.CreateSource("AI Completion").Debug(ex);
        }
        finally
        {
            pending.Dispose();
        }
    }

    public void Dispose()
    {
        // Unsubscribing happens first; an Update already running is stopped by the disposed flag
        // instead.
        _editor.Changed -= Update;
        lock (_sync)
        {
            // A repeated Dispose returns here, so the completion reset below runs once.
            if (_disposed) return;
            _disposed = true;
            CancelPending();
        }
        _editor.ResetCompletion();
    }
}
