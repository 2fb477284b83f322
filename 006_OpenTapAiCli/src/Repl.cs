/*
 * Runs the interactive terminal chat loop for an AI agent session. Run builds a ReplView and
 * starts a background thread that decodes console keys into the TUI. The main thread then blocks
 * on a queue of editor submissions, each handled as a key action, a slash command, steering text
 * for a running turn, or a prompt run synchronously through AgentSession.PromptAsync. While a
 * prompt, compaction or custom command runs, its CancellationTokenSource sits in _activeTurnCts,
 * so Esc can cancel it and model switches are queued until it ends. Agent events return through
 * RenderEvent, which streams markdown, reasoning and tool-call groups into the view and autosaves
 * at turn boundaries. A restart first writes its save under _saveLock, then the loop exits, tears
 * down the view and replaces or spawns the process.
 */
using System.Collections.Concurrent;
using TextCopy;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using OpenTap.Ai.Cli.Tui;
using OpenTap.Ai.Cli.Tui.Components;
using OpenTap.Ai.Models;
using OpenTap.Ai.Settings;
using OpenTap.Ai.Sessions;
using OpenTap.Ai.Tools;
using Keymap = OpenTap.Ai.Cli.Tui.Keymap;
using OpenTap.Ai.Cli.Settings;
using Container = OpenTap.Ai.Cli.Tui.Container;
using EditorSubmit = OpenTap.Ai.Cli.Tui.Components.EditorSubmit;
using KeyBinding = OpenTap.Ai.Cli.Tui.KeyBinding;
using CliSettings = OpenTap.Ai.Cli.Tui.CliSettings;
using System.Diagnostics;
using System.Net.Http;
using OpenTap.Ai.Cli.Completion;

namespace OpenTap.Ai.Cli;

/// <summary>
/// Holds at most one live conversation at a time. _session is null until a model is chosen, and
/// SwitchToSession and DisposeSession replace or drop it wholesale, so methods reached from
/// callbacks check it or the view for null before use.
/// </summary>
public class Repl
{
    /// <summary>
    /// Turn and sign-in errors are logged here with full exception detail at Debug level, while the
    /// view shows only the message.
    /// </summary>
    private static readonly TraceSource Log = OpenTap.Log.CreateSource("Repl");

    /// <summary>
    /// Adapter handed to discovered slash commands. Output is reduced to plain text before it
    /// reaches the view, RequestExit only sets a flag that Run checks after the command returns,
    /// and terminal access goes through the Repl's handoff so the TUI is paused around it.
    /// </summary>
    private sealed class CommandContext(Repl repl, ReplView view, string arguments, SessionContext session) : SlashCommandContext
    {
        public override string Arguments => arguments;
        public override SessionContext Session => session;
        public override void WriteLine(string text) => view.AddText(PlainText(text));
        public override void RequestExit() => repl._exitRequested = true;
        public override Task RunWithTerminalAsync(Func<CancellationToken, Task> action, CancellationToken cancellationToken) => repl.RunWithTerminalAsync(view, action, cancellationToken);
    }
    /// <summary>
    /// Lends the raw terminal to an action. The first callback pauses the TUI, leaves raw input
    /// modes, suspends the Windows input reader and lets Ctrl+C raise CancelKeyPress again. The
    /// second restores these in reverse order and resumes the TUI in a finally, so a failing
    /// restore still brings the UI back. InputReaderLoop does its key reads inside
    /// _terminalHandoff.ReadInput, the same object that runs this handoff.
    /// </summary>
    private async Task RunWithTerminalAsync(ReplView view, Func<CancellationToken, Task> action, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(action);
        // Checked before any console mode changes, so an already cancelled caller leaves the
        // terminal as it was.
        cancellationToken.ThrowIfCancellationRequested();
        // Captured so the restore callback puts back whatever the REPL had set (Run sets it to
        // true), not a fixed value.
        var previousControlC = Console.TreatControlCAsInput;
        await _terminalHandoff.RunAsync(() =>
        {
            view.Tui.Pause();
            (view.Terminal as ProcessTerminal)?.SuspendInputModes();
            _windowsInput?.Suspend();
            Console.TreatControlCAsInput = false;
        }, () =>
        {
            try
            {
                Console.TreatControlCAsInput = previousControlC;
                _windowsInput?.Restore();
                (view.Terminal as ProcessTerminal)?.RestoreInputModes();
            }
            finally { view.Tui.Resume(); }
        }, action, cancellationToken).ConfigureAwait(false);
    }
    /// <summary>
    /// Runs a native compaction synchronously on the caller's thread. A linked token is registered
    /// as the active turn, so Esc can abort it through CancelActiveTurn and model selections made
    /// meanwhile are queued. Both guard exceptions reach HandleSlashCommand, which shows them as
    /// "Command failed".
    /// </summary>
    private void CompactSession(ReplView view, string arguments, CancellationToken ct)
    {
        if (!string.IsNullOrWhiteSpace(arguments))
            throw new ArgumentException("Usage: /compact. Native compaction does not accept summary instructions.");
        if (_session == null)
            throw new InvalidOperationException("Select a model with /model before compacting.");
        using var turnCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        Interlocked.Exchange(ref _activeTurnCts, turnCts);
        view.BeginTurn();
        try { _session.CompactAsync(turnCts.Token).GetAwaiter().GetResult(); }
        finally
        {
            view.EndTurn();
            // Cleared before the using disposes turnCts, so later Esc presses no longer target
            // this token.
            Interlocked.Exchange(ref _activeTurnCts, null);
        }
    }
    /// <summary>
    /// Turns command output into plain text. It strips ANSI sequences, normalizes every line ending
    /// to LF, then drops each control character except tab and newline. For example "a\r\nb\a"
    /// becomes "a\nb".
    /// </summary>
    internal static string PlainText(string text) =>
        new(TextMeasure.StripAnsi(text)
            .ReplaceLineEndings("\n")
            .Where(c => !char.IsControl(c) || c is '\t' or '\n')
            .ToArray());

    // During startup there may be no session yet; fall back to initialWorkingDirectory.
    private readonly Dictionary<string, ToolCallSlot> _toolGroups = [];
    private string _workingDirectory => _sessionContext?.WorkingDirectory ?? _initialWorkingDirectory;
    private string _summary =>  _cliState.Title;
    private SessionContext? _sessionContext => _session?.SessionContext;
    /// <summary>
    /// CLI data stored inside the SessionContext under a fixed key, so the title travels with the
    /// saved session. The initial instance is only adopted when a session's GetOrCreate finds
    /// nothing stored.
    /// </summary>
    private CliSessionState _cliState = new();

    private AgentSession? _session;
    private ModelInfo? _model;
    private string _sessionId;
    private DateTimeOffset _sessionCreated;
    private ReplView? _view;
    private Markdown? _activeMarkdown;
    private Text? _activeReasoning;
    private readonly ISessionStore _store;
    /// <summary>
    /// Idle, Working or Error state shown in the title. A pending approval overrides it in
    /// UpdateSessionTitle.
    /// </summary>
    private SessionActivity _activity;
    /// <summary>
    /// Number of approval pickers awaiting an answer. It is changed with Interlocked and read with
    /// Volatile so overlapping approvals keep an accurate count. Any value above zero shows
    /// NeedsApproval.
    /// </summary>
    private int _pendingApprovals;
    private readonly string _initialWorkingDirectory;
    private readonly bool _resumed;
    /// <summary>
    /// Resumed state whose model could not be set up at startup. InitializeSelectedModel consumes
    /// it on the first model choice, and ReplayStartupHistory skips replay while it is still set.
    /// </summary>
    private SessionState? _pendingState;
    private readonly string? _modelWarning;
    private readonly RestartContext _restart;
    private bool _restartRequested;
    private bool _exitRequested;
    private readonly bool _continueTurn;
    private readonly bool _manualRestart;
    /// <summary>
    /// Checkpoint id returned by RestartHandoff.Save. It is passed to the replacement process, and
    /// CompleteRestart deletes it from the store if the restart is abandoned.
    /// </summary>
    private string? _restartCheckpoint;
    private Process? _restartChild;
    /// <summary>
    /// Non-null while a prompt, compaction or custom command runs. SelectModel and
    /// SelectReasoningEffort use it to decide whether to queue, and CancelActiveTurn cancels it. It
    /// is volatile because it is read from event handlers as well as from the main loop.
    /// </summary>
    private volatile CancellationTokenSource? _activeTurnCts;
    /// <summary>
    /// Model or reasoning-effort change chosen during a turn. ApplyPendingModelSwitch takes it
    /// atomically after the turn. CarryOverReasoningEffort and SwitchReasoningEffort treat it as
    /// the current model, so consecutive queued changes build on each other.
    /// </summary>
    private ModelInfo? _pendingModelSwitch;
    /// <summary>
    /// Sleep between empty key polls. It is kept short so keys and escape sequences are picked up
    /// quickly while the reader thread is idle.
    /// </summary>
    private const int InputPollIntervalMs = 8;
    /// <summary>
    /// Context used before any session exists. Custom commands receive it as their session, the
    /// first fresh AgentSession is built on it, and Run disposes it through its using on exit.
    /// </summary>
    private readonly SessionContext _unconfiguredSession;
    private WindowsConsoleInput? _windowsInput;
    private SlashCommands? _commands;
    private readonly SettingsUiController _settingsUi = new();
    private readonly TerminalHandoff _terminalHandoff = new();

    /// <summary>
    /// With a session passed in, any restart handoff still pending from a previous process is
    /// abandoned first and the CLI state is bound into its context. Without one,
    /// InitializeSelectedModel creates the session later. The summary argument then overwrites the
    /// bound state's title.
    /// </summary>
    public Repl(
        AgentSession? session,
        ModelInfo? model,
        ISessionStore store,
        string sessionId,
        DateTimeOffset sessionCreated,
        string workingDirectory,
        RestartContext restart,
        string summary = "",
        bool resumed = false,
        bool continueTurn = false,
        bool manualRestart = false,
        SessionState? pendingState = null,
        string? modelWarning = null)
    {
        _session = session;
        if (_session is not null)
        {
            RestartHandoff.AbandonPending(_session);
            // GetOrCreate returns the state already stored in a resumed context, or stores the
            // placeholder. Either way, later title changes land in the session's context.
            _cliState = _session.SessionContext.GetOrCreate("OpenTap.Ai.Cli.Session", () => _cliState);
        }
        _initialWorkingDirectory = workingDirectory;
        _unconfiguredSession = new SessionContext(workingDirectory) { Created = sessionCreated };
        // During startup there may be no session yet; wire up the real session once one exists.
        if (_session is not null)
            _session.ApproveToolAsync = ApproveToolAsync;
        _model = model;
        _store = store;
        _sessionId = sessionId;
        _sessionCreated = sessionCreated;
        _restart = restart;
        _cliState.Title = summary ?? "";
        _resumed = resumed;
        _pendingState = pendingState;
        _modelWarning = modelWarning;
        _continueTurn = continueTurn;
        _manualRestart = manualRestart;
    }

    /// <summary>
    /// Shows a permission picker and awaits the choice; Escape maps to Deny, as does having no view
    /// before Run starts or after it ends. Cancelling ct completes the task as cancelled, so the
    /// await throws OperationCanceledException to the session. The pending count drives the
    /// NeedsApproval title, and the finally also closes the picker, covering the cancelled path
    /// where neither handler ran.
    /// </summary>
    private async Task<ToolApproval> ApproveToolAsync(ResolvedTool tool, ToolPermissionRequest permissionRequest, ToolCallContext context, CancellationToken ct)
    {
        var view = _view;
        if (view is null) return ToolApproval.Deny;

        var picker = CreatePermissionPicker(permissionRequest, view.Height);
        // Whichever of selection, Escape or token cancellation comes first decides the result; the
        // later Try calls do nothing.
        var completion = new TaskCompletionSource<ToolApproval>();
        picker.Selected += approval =>
        {
            view.CloseModal(picker);
            completion.TrySetResult(approval);
        };
        picker.Cancelled += () =>
        {
            view.CloseModal(picker);
            completion.TrySetResult(ToolApproval.Deny);
        };
        view.ShowModal(picker, requestAttention: true);

        // Disposed when the method returns, so a token cancelled after the answer no longer
        // touches the completed task.
        using var registration = ct.Register(() => completion.TrySetCanceled(ct));
        Interlocked.Increment(ref _pendingApprovals);
        UpdateSessionTitle();
        try { return await completion.Task.ConfigureAwait(false); }
        finally
        {
            Interlocked.Decrement(ref _pendingApprovals);
            view.CloseModal(picker);
            UpdateSessionTitle();
        }
    }

    /// <summary>
    /// The title reflects pending approvals before anything else. For example, Working with one
    /// open picker shows NeedsApproval, then shows Working again once the picker closes and the
    /// count drops to zero.
    /// </summary>
    private void UpdateSessionTitle()
    {
        var activity = Volatile.Read(ref _pendingApprovals) > 0 ? SessionActivity.NeedsApproval : _activity;
        _view?.UpdateSessionTitle(_summary, activity);
    }

    /// <summary>
    /// Serializes autosaves with restart saves, so no autosave can run between writing a restart
    /// checkpoint and setting _handoffSaved.
    /// </summary>
    private readonly object _saveLock = new();
    /// <summary>
    /// Set once a restart checkpoint or manual restart save is written. From then on Autosave
    /// writes nothing, and CompleteRestart clears it when a restart is abandoned.
    /// </summary>
    private bool _handoffSaved;

    // Auto-save the active session. user prompts, the agent's reply, and tool calls accumulate as it
    // runs, so the saved conversation stays current as you work.
    private void Autosave()
    {
        if (_session is null) return;
        // Failures are reported in the view rather than thrown, because Autosave is called from
        // event handlers and session or model switches that continue afterwards.
        try
        {
            // The restart path also writes this session. Once its checkpoint is saved, this same
            // in-memory session may still run one more draining turn; that turn is now advisory and
            // must not duplicate the checkpoint or side effects from the replacement process.
            lock (_saveLock)
                if (!_handoffSaved)
                    _store.Save(_session.GetSessionState(_summary));
        }
        catch (Exception ex) { _view?.AddMarkup("[dim]Session save failed: " + TerminalMarkup.Escape(ex.Message) + "[/]"); }
    }

    /// <summary>
    /// Main loop on the calling thread, running until Quit or Eof, an exit request, outer
    /// cancellation or a restart. Setup order matters: the view, commands and keymap exist before
    /// the input thread starts feeding keys. Returns 0 on a normal exit, 1 when a restart fails, or
    /// the child's exit code when a restart falls back to spawning a process.
    /// </summary>
    public int Run(CancellationToken ct)
    {
        // Subscribed only for a session that already exists; sessions created later subscribe in
        // InitializeSelectedModel or SwitchToSession.
        if (_session is not null) _session.OnEvent += RenderEvent;

        using var unconfiguredSession = _unconfiguredSession;
        using var view = new ReplView(_model, _workingDirectory);
        // Set before anything can render events or approvals, because both return early while
        // _view is null.
        _view = view;
        UpdateSessionTitle();
        // A resumed session's stored token totals and cost show from the first frame rather than
        // from zero.
        RestoreTokenUsage(view);
        // The ShowLogMessages setting is passed as a callback rather than a value, so the
        // forwarder can read the current setting instead of a copy taken at startup.
        using var logForwarder = new ReplLogForwarder(view, () => ComponentSettings<CliSettings>.Current.ShowLogMessages);

        // Discover slash commands before the view starts.
        using var commands = SlashCommands.Discover();
        // Kept on the instance so HandleSlashCommand can look up custom commands; the using
        // disposes it when Run returns.
        _commands = commands;

        view.Placeholder = "Commands: " + commands.Hint;
        view.Editor.HidePlaceholderAfterInput = true;
        // The working directory is passed as a callback, so completion follows session switches
        // that change the directory.
        using var completion = new CompletionController(view.Editor, () => _workingDirectory, CompletionProviders.Discover(commands.Candidates));
        view.Editor.Keymap = Keymap.FromBindings(ComponentSettings<CliSettings>.Current.Keybindings);

        // Read keys as char events, including Ctrl+C (TreatControlCAsInput) — that lets us forward
        // raw bytes to raw-mode subprocesses and handle interrupts ourselves.
        var previousControlC = Console.TreatControlCAsInput;
        Console.TreatControlCAsInput = true;
        // Windows delivery bypasses PowerShell's blocking ReadKey. Other hosts keep the Console API.
        _windowsInput = WindowsConsoleInput.TryCreate();
        // Ask the terminal for its actual background so the UI blends in.
        TerminalTheme.QueryBackgroundColor();

        // The header shows the model, or a notice when none is configured yet.
        var modelInfo = _model?.ToString() ?? "no model configured";
        view.AddMarkup($"[dim]── [/][cyan]OpenTap.Ai[/] [dim]({TerminalMarkup.Escape(modelInfo)}) ──────[/]");
        view.AddHistory(new ShortcutHints(view.Editor.Keymap));
        view.AddBlank();
        if (_modelWarning is not null)
        {
            view.AddMarkup($"[yellow]{TerminalMarkup.Escape(_modelWarning)}[/]");
            view.AddBlank();
        }
        if (_session is null)
        {
            view.AddMarkup("[yellow]No model configured.[/] Use [cyan]/settings[/] to add a provider, then [cyan]/model[/] to select a model.");
            view.AddBlank();
        }
        // Replays resumed history after the banner and warnings, so old messages appear below
        // them.
        ReplayStartupHistory();

        // Bridge between the view's Submitted event and this thread: the handler adds,
        // ReadSubmission blocks on Take. Adding after CompleteAdding throws
        // InvalidOperationException, which the handler swallows, so key presses during shutdown
        // are dropped.
        var submissions = new BlockingCollection<EditorSubmit>();
        view.PendingMessages = () => _session?.PendingSteeringMessages ?? [];
        view.Submitted += s =>
        {
            // Steering text and turn cancellation are consumed here, on the thread raising the
            // event, so they take effect while the main loop is blocked inside PromptAsync.
            if (HandleSteeringSubmission(s)) return;
            try { submissions.Add(s); }
            catch (InvalidOperationException) { }
        };
        // A separate token for the reader thread, so shutdown can stop it even when the outer
        // token was never cancelled.
        using var inputCts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        // Reads stdin continuously so ESC / Ctrl+C / arrows reach the REPL while a turn is running.
        var inputReader = new Thread(() => InputReaderLoop(view, inputCts.Token))
        {
            IsBackground = true,
            Name = "tui-input-reader",
        };
        // The thread is a background thread, so it cannot keep the process alive if Join is never
        // reached.
        inputReader.Start();

        // Keep Ctrl+C from terminating the REPL; it is handled as input instead.
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true; // Don't kill the REPL process immediately.
        };

        // First render after all startup content has been queued.
        view.RequestRender();

        // Starts true when the process was restarted in the middle of a turn, so the first
        // iteration resumes it without waiting for input. It is also set after a restart
        // checkpoint fails to save.
        bool continueTurn = _continueTurn;
        // Set after a successful sign-in so the next iteration resends the same text without
        // echoing it again.
        string? retryPrompt = null;
        while (!ct.IsCancellationRequested && !_exitRequested)
        {
            string? input = null;
            if (retryPrompt is not null)
            {
                input = retryPrompt;
                retryPrompt = null;
            }
            else if (!continueTurn)
            {
                EditorSubmit submit;
                try { submit = ReadSubmission(view, submissions, ct); }
                catch (OperationCanceledException) { break; }

                // Key-binding actions are dispatched here. Quit and Eof end the loop, and so does
                // a RestartSession from a key once its save succeeded.
                if (submit.Action != KeyAction.Submit)
                {
                    if (DispatchKeyAction(submit.Action, view)) break;
                    if (_restartRequested) break;
                    continue;
                }

                input = submit.Text;
                // Blank submissions are ignored and are neither echoed nor sent.
                if (string.IsNullOrWhiteSpace(input)) continue;

                // The prompt is echoed before any command handling, so slash commands also appear
                // in the scrollback.
                view.AddUserMessage(input, 0);
                view.AddBlank();
                // Slash commands run synchronously on this thread, and a restart or exit requested
                // by the command ends the loop right after it.
                if (input.StartsWith('/'))
                {
                    HandleSlashCommand(input, view, ct);
                    if (_restartRequested) break;
                    if (_exitRequested) break;
                    continue;
                }
                // Without a session there is nothing to prompt, so plain text only gets the setup
                // hint.
                if (_session is null)
                {
                    view.AddMarkup("[yellow]No model configured.[/] Use [cyan]/settings[/], then [cyan]/model[/].");
                    view.AddBlank();
                    continue;
                }
            }

            // Per-turn token linked to the outer one. Esc cancels only this turn, while cancelling
            // ct cancels both. The two OperationCanceledException handlers below tell the cases
            // apart by checking ct.
            var turnCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            try
            {
                // Published before the turn starts, so model selections made from pickers during
                // the turn are queued.
                Interlocked.Exchange(ref _activeTurnCts, turnCts);
                view.BeginTurn();
                _activity = SessionActivity.Working;
                UpdateSessionTitle();

                // Copy taken before the prompt. After a sign-in error, CanRetryAfterSignIn
                // compares it with the post-turn history, and a retry rolls the history back to
                // it.
                var historyBeforePrompt = _session!.Messages.ToList();
                SignInRequiredException? signInRequired = null;
                try
                {
                    // A continued turn sends no new input, so the session proceeds from its
                    // existing history instead of adding a user message.
                    Task<IterationContext>? prompt =
                        continueTurn ? _session.PromptAsync([], turnCts.Token)
                                     : _session.PromptAsync(input!, turnCts.Token);
                    // Cleared before waiting, so even a failing continued turn leaves the next
                    // iteration waiting for input.
                    continueTurn = false;
                    prompt.GetAwaiter().GetResult();
                    _activity = SessionActivity.Idle;
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    // Esc pressed — the session already synthesized tool_result blocks and fired
                    // the Cancelled event, so just print a friendly marker and continue.
                    _activity = SessionActivity.Idle;
                    view.EndTurn();
                    view.AddMarkup("[dim]Turn cancelled.[/]");
                }
                catch (OperationCanceledException)
                {
                    _activity = SessionActivity.Idle;
                    view.EndTurn();
                    break; // outer ct triggered, exit the REPL
                }
                catch (HttpRequestException ex)
                {
                    // The whole exception chain is searched, including aggregate inner exceptions,
                    // so a SignInRequiredException wrapped in an HTTP error is still found.
                    signInRequired = FindSignInRequired(ex);
                    _activity = SessionActivity.Error;
                    view.EndTurn();
                    Log.Error($"API Error during turn (model={_model?.Id}): {ex.Message}");
                    if (ex.InnerException != null)
                        Log.Error($"  Caused by: {ex.InnerException.GetType().Name}: {ex.InnerException.Message}");
                    Log.Debug(ex);
                    view.AddMarkup("[red]API Error:[/] " + TerminalMarkup.Escape(ex.Message));
                }
                catch (Exception ex)
                {
                    signInRequired = FindSignInRequired(ex);
                    _activity = SessionActivity.Error;
                    view.EndTurn();
                    Log.Error($"Error during turn (model={_model?.Id}): {ex.Message}");
                    Log.Debug(ex);
                    view.AddMarkup("[red]Error:[/] " + TerminalMarkup.Escape(ex.Message));
                }
                finally
                {
                    // Runs on every exit path, including after the catch blocks already ended the
                    // turn, so the view leaves its turn state whatever happened.
                    view.EndTurn();
                    // Clears the slot only if it still holds this turn's token, leaving alone any
                    // token installed in the meantime.
                    Interlocked.CompareExchange(ref _activeTurnCts, null, turnCts);
                    UpdateSessionTitle();
                    // Attention is requested when the turn finished or was cancelled. It is
                    // skipped only when the session reports the turn as suspended and it was not
                    // cancelled.
                    if (_session?.IsTurnSuspended != true || turnCts.IsCancellationRequested)
                        view.NotifyAttention();
                }

                // Sign-in is offered only when the error chain holds a SignInRequiredException and
                // the current provider supports sign-in. If the user declines or sign-in fails,
                // only the error already shown remains.
                if (signInRequired is not null && _session?.Model.Provider is ISignInModelProvider signInProvider &&
                    OfferSignIn(view, _session.Model.Provider.Name, signInProvider, ct))
                {
                    // The prompt is replayed only when there is no compaction state and the failed
                    // turn added exactly one message to an otherwise unchanged history. For
                    // example 10 messages before and 11 after, with the first 10 equal, allows a
                    // retry; 12 after does not. Otherwise the history stays and the user is asked
                    // to resend.
                    if (input is not null && _session.GetSessionState("").Compaction is null &&
                        CanRetryAfterSignIn(_session.Messages, historyBeforePrompt))
                    {
                        _session.LoadHistory(historyBeforePrompt);
                        retryPrompt = input;
                        view.AddMarkup("[dim]Retrying your message…[/]");
                        view.AddBlank();
                        continue;
                    }
                    view.AddMarkup("[dim]Send your message again to continue.[/]");
                }

                // Restart is only valid after the full turn returns. This avoids racing with
                // tools that have started and may own process or file-system side effects.
                ApplyPendingModelSwitch(view);

                // A tool may have placed a RestartRequest in the session context during the turn.
                // It is acted on only here, after the turn has fully returned and after any queued
                // model switch was applied.
                if (_sessionContext is not null && RestartRequest.Get(_sessionContext) is not null)
                {
                    // A cancelled turn abandons the restart; CompleteRestart records the error on
                    // the pending request, drops any checkpoint and autosaves.
                    if (turnCts.IsCancellationRequested)
                    {
                        CompleteRestart("Error: Restart cancelled.");
                    }
                    else
                    {
                        try
                        {
                            // Drain a steering/full turn before persisting its transcript. Only one
                            // save may include this pending operation; later turns are advisory.
                            lock (_saveLock)
                            {
                                // Saving the checkpoint and setting the flag happen under the lock
                                // Autosave uses, so no ordinary save can land after the checkpoint
                                // and compete with it.
                                _restartCheckpoint = RestartHandoff.Save(_store, _session, _summary);
                                _handoffSaved = true;
                            }
                            view.AddMarkup("[dim]Restarting CLI and continuing…[/]");
                            // Rendered synchronously so the message appears before the view stops
                            // and the process is replaced.
                            view.Render();
                            _restartRequested = true;
                            break;
                        }
                        catch (Exception ex)
                        {
                            CompleteRestart("Error: Could not save restart checkpoint: " + ex.Message);
                            // The next iteration continues the turn with no new input, after
                            // CompleteRestart has recorded the save failure on the pending
                            // request.
                            continueTurn = true;
                        }
                    }
                }

                view.AddBlank();

            }
            finally
            {
                // Each iteration owns its token and disposes it here; any Esc press afterwards
                // finds the slot cleared or hits ObjectDisposedException in CancelActiveTurn.
                turnCts?.Dispose();
            }
        }

        // The reader thread is stopped and joined before the Windows input object it polls is
        // disposed.
        inputCts.Cancel();
        inputReader.Join();
        _windowsInput?.Dispose();
        _windowsInput = null;
        inputCts.Dispose();
        // After this, late Submitted events hit the swallowed InvalidOperationException instead of
        // queuing.
        submissions.CompleteAdding();
        completion.Dispose();

        view.Stop();
        _view = null;
        // Writes an OSC 2 window-title sequence with an empty title to reset the title set during
        // the session, except on restart, where the next process keeps using the terminal.
        if (!_restartRequested) Console.Write("\x1b]2;\x1b\\");
        Console.TreatControlCAsInput = previousControlC;
        // Shut down after the view stops, so nothing renders through the highlighters afterwards.
        Highlighters.Shutdown();

        if (_restartRequested)
        {
            // The checkpoint contains this process's live conversation state. exec-replace is
            // preferred; the spawn fallback hands it to a child process.
            // Dispose our handles and TUI state first.
            DisposeSession();
            logForwarder.Dispose();
            view.Dispose();
            try
            {
                // When TryExecReplace reports success this returns 0. Otherwise a child is spawned
                // with the same session id and checkpoint, and this process waits for it below.
                if (_restart.TryExecReplace(_sessionId, _restartCheckpoint))
                    return 0;
                _restartChild = _restart.Spawn(_sessionId, _restartCheckpoint);
            }
            catch (Exception ex)
            {
                // On spawn or handoff failure, mark the checkpoint failed and report how to resume.
                if (_restartCheckpoint is not null)
                {
                    // The checkpoint is marked failed on a best-effort basis; a failure there is
                    // ignored so the resume hint is still printed.
                    try { RestartHandoff.Fail(_store, _restartCheckpoint, _sessionId, "Error: Restart failed: " + ex.Message); }
                    catch { }
                }
                TerminalMarkup.WriteLine("[red]Restart failed:[/] " + TerminalMarkup.Escape(ex.Message));
                TerminalMarkup.WriteLine("[dim]Resume with: tap ai --resume " + TerminalMarkup.Escape(_sessionId) + "[/]");
                return 1;
            }
            if (_restartChild is not null)
            {
                // This process stays alive as the child's parent and passes on its exit code. If
                // waiting or reading the exit code throws, it returns 0.
                try { _restartChild.WaitForExit(); return _restartChild.ExitCode; }
                catch { }
            }
            return 0;
        }

        try
        {
            // Printed after the TUI has stopped, on the plain console, so it stays visible in the
            // scrollback.
            PrintResumeHint();
        }
        finally
        {
            // Disposed in a finally so the session and its context are released even if writing
            // the hint throws.
            DisposeSession();
        }

        return 0;
    }

    /// <summary>
    /// Blocks until a submission arrives. Cancelling ct throws OperationCanceledException, which
    /// Run treats as leaving the loop.
    /// </summary>
    private static EditorSubmit ReadSubmission(ReplView view, BlockingCollection<EditorSubmit> submissions, CancellationToken ct) => submissions.Take(ct);

    /// <summary>Continuously reads console keys and pushes events into the TUI.
    /// Runs on its own thread so the user can cancel a turn or switch models while the model is thinking.</summary>
    private void InputReaderLoop(ReplView view, CancellationToken ct)
    {
        // Terminals may split one escape sequence across reads; the decoder buffers it.
        var input = new TerminalInputDecoder(view.Tui.HandleInput);

        // Captured once: Run sets _windowsInput before starting this thread and clears it only
        // after joining it.
        var windowsInput = _windowsInput;
        // Replies to the background-colour query sent from Run are filtered out of the key stream
        // and applied to the theme. Every other key goes to the decoder, with NoName keys passed
        // as raw characters.
        var replies = new TerminalBackgroundReplyFilter(key =>
        {
            if (key.Key == ConsoleKey.NoName) input.HandleRaw(key.KeyChar);
            else input.Handle(key);
        }, response =>
        {
            if (TerminalTheme.TrySetBackgroundColor(response))
                view.Tui.RefreshTheme();
        }, partialExpired: input.Flush);
        while (!ct.IsCancellationRequested)
        {
            // Console.KeyAvailable and ReadKey throw InvalidOperationException when input is
            // redirected; like cancellation, that ends the thread.
            try
            {
                bool readKey = false;
                _terminalHandoff.ReadInput(() =>
                {
                    if (windowsInput is not null)
                    {
                        // TryRead returning true with no key still counts as activity, so the loop
                        // polls again without sleeping.
                        if (windowsInput.TryRead(out var consoleKey))
                        {
                            if (consoleKey.HasValue) replies.Handle(consoleKey.Value);
                            readKey = true;
                        }
                    }
                    else if (Console.KeyAvailable)
                    {
                        // TreatControlCAsInput=true so Ctrl+C reaches us as a char event.
                        replies.Handle(Console.ReadKey(true)); readKey = true;
                    }

                    // Only on idle polls are expired partial sequences flushed, the reply filter
                    // first, then the decoder.
                    if (!readKey) { replies.FlushExpired(); input.FlushExpired(); }
                });
                // The sleep happens outside ReadInput, so the handoff is never held while the
                // thread waits.
                if (!readKey) Thread.Sleep(InputPollIntervalMs);
            }
            catch (OperationCanceledException) { break; }
            catch (InvalidOperationException) { break; }
        }
        // Tells the decoder no more input follows before the thread exits.
        input.Complete();
    }

    private void PrintResumeHint()
    {
        // Skipped for a missing or empty session, since nothing was worth saving there.
        if (_session is null || _session.Messages.Count == 0) return;
        System.Console.WriteLine();
        TerminalMarkup.WriteLine("[dim]Session saved: " + TerminalMarkup.Escape(_sessionId) + "[/]");
        TerminalMarkup.WriteLine("[dim]Resume with: tap ai --resume " + TerminalMarkup.Escape(_sessionId) + "[/]");
    }

    private void SwitchModel(ReplView view, string? directModel = null)
    {
        // A null model name opens the picker without a filter.
        ShowModelPicker(view, directModel ?? "");
    }

    /// <summary>
    /// The picker opens empty in a loading state. LoadModelsIntoPicker fills it from a thread-pool
    /// task, and a selection goes through SelectModel, which queues the switch while a turn runs.
    /// </summary>
    private void ShowModelPicker(ReplView view, string query)
    {
        // Open the picker immediately; entries are sorted and the current model moves to the top
        // once they're known.
        var models = new List<ModelInfo>();
        var picker = new Picker<ModelInfo>("Switch model", [], item => IsCurrentModel(item.Value), query)
        {
            TerminalRows = view.Height,
            Loading = true,
            LoadingText = "Loading models…",
            EmptyText = "No models match",
            CountLabel = "models",
        };
        // Each picker change schedules a render, which covers updates made from the loading task.
        picker.Changed += view.RequestRender;
        picker.Cancelled += () =>
        {
            view.CloseModal(picker);
            view.AddMarkup("[dim]Model switch cancelled.[/]");
            view.AddBlank();
        };
        picker.Selected += model =>
        {
            view.CloseModal(picker);
            SelectModel(view, model);
        };
        view.ShowModal(picker, requestAttention: false);

        // Slow/unreachable hosted or self-hosted endpoints must never freeze the REPL. Populate
        // the already-open picker in the background; the editor remains usable immediately.
        _ = Task.Run(() => LoadModelsIntoPicker(view, picker, models, query));
    }

    /// <summary>
    /// Runs on a background task and reads each provider's AvailableModels in turn. After every
    /// provider that yields models, the accumulated list is re-sorted and pushed to the picker, so
    /// fast providers show up while slow ones load. A failing provider is skipped; only a failure
    /// outside the loop sets ErrorText. If the query exactly matches a model once loading ends,
    /// that model is selected without further input.
    /// </summary>
    private void LoadModelsIntoPicker(
        ReplView view,
        Picker<ModelInfo> picker,
        List<ModelInfo> models,
        string query)
    {
        try
        {
            foreach (var provider in ComponentSettings<ModelProviders>.Current)
            {
                try
                {
                    var available = provider.AvailableModels.Select(model => new ModelInfo(provider, model, null)).ToList();
                    if (available.Count == 0) continue;
                    // The list is locked because the exact-match lookup below reads it. Each
                    // update re-sorts the whole list, so the current model stays first as more
                    // arrive.
                    lock (models)
                    {
                        models.AddRange(available);
                        SortModels(models);
                        picker.SetItems(ToModelPickerItems(models));
                    }
                }
                catch
                {
                    // One unreachable provider should not hide models from the others.
                }
            }
            picker.Loading = false;
            if (models.Count == 0)
                picker.EmptyText = "No models available. Configure a provider with /settings or set a provider-specific environment variable.";

            // For example, with providers A and B, the query "a/m1" selects the model with id m1
            // from provider A, ignoring case.
            if (!string.IsNullOrWhiteSpace(query))
            {
                // Preserve typed-argument shortcuts after asynchronous loading completes.
                ModelInfo? exact;
                lock (models)
                    exact = models.FirstOrDefault(m => IsExactModelMatch(m, query));
                if (exact is not null)
                {
                    view.CloseModal(picker);
                    SelectModel(view, exact);
                }
            }
        }
        catch (Exception ex)
        {
            picker.ErrorText = "Failed to fetch models: " + ex.Message;
            picker.Loading = false;
        }
        finally { view.RequestRender(); }
    }

    /// <summary>
    /// Sorts by Id ignoring case, then moves the current model, if present and not already first,
    /// to index 0. For example [b, a, c] with current c becomes [a, b, c], then [c, a, b].
    /// </summary>
    private void SortModels(List<ModelInfo> models)
    {
        models.Sort((a, b) => string.Compare(a.Id, b.Id, StringComparison.OrdinalIgnoreCase));
        var currentIndex = models.FindIndex(IsCurrentModel);
        if (currentIndex > 0)
        {
            var currentModel = models[currentIndex];
            models.RemoveAt(currentIndex);
            models.Insert(0, currentModel);
        }
    }

    /// <summary>
    /// The search text joins id, display name, provider and provider/id, so typing any of those
    /// forms filters the list.
    /// </summary>
    private IEnumerable<PickerItem<ModelInfo>> ToModelPickerItems(IEnumerable<ModelInfo> models)
    {
        return models.Select(m => new PickerItem<ModelInfo>(
            m,
            $"{m.Id} {m.DisplayName} {m.Provider.Name} {m.Provider.Name}/{m.Id}",
            (model, selected) => RenderModelPickerRow(model)));
    }

    /// <summary>
    /// Accepts id, display name, provider/id or provider/display name, each ignoring case.
    /// </summary>
    private static bool IsExactModelMatch(ModelInfo model, string query) =>
        model.Id.Equals(query, StringComparison.OrdinalIgnoreCase) ||
        model.DisplayName.Equals(query, StringComparison.OrdinalIgnoreCase) ||
        (model.Provider.Name + "/" + model.Id).Equals(query, StringComparison.OrdinalIgnoreCase) ||
        (model.Provider.Name + "/" + model.DisplayName).Equals(query, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Tab-separated columns: display name, the provider in dim style, and a green "current" marker
    /// or nothing.
    /// </summary>
    private string RenderModelPickerRow(ModelInfo model)
    {
        var current = IsCurrentModel(model) ? "\x1b[32mcurrent\x1b[0m" : "";
        return $"{model.DisplayName}\t\x1b[2m{model.Provider.Name}\x1b[0m\t{current}";
    }

    /// <summary>
    /// Compares the settings keys of both models, ignoring case; no model is current before one has
    /// been chosen.
    /// </summary>
    private bool IsCurrentModel(ModelInfo model) =>
        _model is not null &&
        string.Equals(AiSettings.ModelKey(model), AiSettings.ModelKey(_model), StringComparison.OrdinalIgnoreCase);

    private void SelectModel(ReplView view, ModelInfo newModel)
    {
        // Carry the selected thinking level over when the new model supports it.
        newModel = CarryOverReasoningEffort(newModel);

        // Don't switch models during a running turn; the selection applies once the turn ends.
        if (_activeTurnCts is not null)
        {
            // Only the last queued choice survives; ApplyPendingModelSwitch applies it once the
            // running turn returns.
            _pendingModelSwitch = newModel;
            view.AddMarkup("[dim]Model switch to " + TerminalMarkup.Escape(newModel.Id) + " queued for end of turn.[/]");
            view.AddBlank();
            return;
        }
        ApplyModelSwitch(view, newModel);
    }

    private void ApplyPendingModelSwitch(ReplView view)
    {
        // Exchange takes and clears the pending model in one step, so it is applied at most once.
        var pending = Interlocked.Exchange(ref _pendingModelSwitch, null);
        if (pending is not null) ApplyModelSwitch(view, pending);
    }

    /// <summary>
    /// Uses ModelInfo.Equals, so choosing the same model with the same effort is reported and
    /// ignored. Otherwise the session is created or retargeted first, then the choice is saved as
    /// the default model in AiSettings and shown in the view.
    /// </summary>
    private void ApplyModelSwitch(ReplView view, ModelInfo newModel)
    {
        if (_model is not null && newModel.Equals(_model))
        {
            view.AddMarkup("[dim]Already using " + TerminalMarkup.Escape(newModel.Id) + "[/]");
            view.AddBlank();
            return;
        }

        var settings = ComponentSettings<AiSettings>.Current;
        InitializeSelectedModel(newModel, settings.DefaultSystemPrompt);
        settings.ModelId = AiSettings.ModelKey(newModel);
        settings.Save();
        view.UpdateModel(newModel);
        view.AddMarkup($"[green]Switched to {TerminalMarkup.Escape(newModel.Id)}[/] [dim]({TerminalMarkup.Escape(newModel.Provider.Name)})[/]");
        view.AddBlank();
    }

    /// <summary>
    /// The first model selection creates the session. It is built from the pending resumed state if
    /// one exists, which is then replayed and saved, or else fresh on the unconfigured context with
    /// the current session id. Later selections only change the existing session's Model. Event and
    /// approval hooks for lazily created sessions are attached here.
    /// </summary>
    internal AgentSession InitializeSelectedModel(ModelInfo newModel, string defaultSystemPrompt)
    {
        if (_session == null)
        {
            var restoredState = _pendingState;
            _pendingState = null;
            _session = restoredState is not null
                ? AgentSession.FromState(restoredState, newModel, defaultSystemPrompt) : new AgentSession(newModel, _unconfiguredSession, defaultSystemPrompt, _sessionId);
            _cliState = _session.SessionContext.GetOrCreate("OpenTap.Ai.Cli.Session", () => _cliState);
            // A restored summary replaces the title; a fresh session keeps the current title.
            _cliState.Title = restoredState?.Summary ?? _cliState.Title;
            _session.ApproveToolAsync = ApproveToolAsync;
            _session.OnEvent += RenderEvent;
            if (restoredState is not null)
            {
                ReplayHistory();
                // Saved right away so the store records the resumed session with its newly chosen
                // model.
                Autosave();
            }
        }
        else _session.Model = newModel;
        _model = newModel;
        return _session;
    }

    /// <summary>
    /// Keeps a non-default reasoning effort across model switches. If the current or queued model
    /// has one, the new model is at its default, and it lists an effort of the same name ignoring
    /// case, a copy of the new model with that effort is returned. Otherwise newModel is returned
    /// unchanged. For example, "high" carries over to a model offering low and high, but not to one
    /// offering only low.
    /// </summary>
    private ModelInfo CarryOverReasoningEffort(ModelInfo newModel)
    {
        var current = _pendingModelSwitch ?? _model;
        var effort = current is null ? null : ReplView.NonDefaultReasoningEffort(current);
        if (effort is null || !IsDefaultReasoningEffort(newModel)) return newModel;
        var supported = newModel.ReasoningEfforts.FirstOrDefault(e =>
            string.Equals(e, effort, StringComparison.OrdinalIgnoreCase));
        return supported is null ? newModel : new ModelInfo(newModel.Provider, newModel.Definition, supported);
    }

    // A model's default reasoning effort is queued as null — indistinguishable from one that has
    // never been switched. The display knows the model's definition default, so check against that.
    private static bool IsDefaultReasoningEffort(ModelInfo model) =>
        ReplView.NonDefaultReasoningEffort(model) is null;

    /// <summary>
    /// Pseudo-option listed first in the picker and accepted as an argument; it maps to a null
    /// effort.
    /// </summary>
    private const string DefaultReasoningOption = "default";

    /// <summary>
    /// With an argument, applies it directly ("default" meaning null, others matched ignoring case)
    /// or lists the supported values. Without one, opens a picker preselected at the current
    /// effort. The current model includes a queued switch, so the choice applies to the model that
    /// will be active after the turn.
    /// </summary>
    private void SwitchReasoningEffort(ReplView view, string argument)
    {
        var current = _pendingModelSwitch ?? _model;
        if (current is null)
        {
            view.AddMarkup("[yellow]Select a model with /model before choosing a reasoning effort.[/]");
            return;
        }
        if (current.ReasoningEfforts.Count == 0)
        {
            view.AddMarkup($"[yellow]{TerminalMarkup.Escape(current.DisplayName)} does not support selecting a reasoning effort.[/]");
            return;
        }

        if (!string.IsNullOrWhiteSpace(argument))
        {
            if (string.Equals(argument, DefaultReasoningOption, StringComparison.OrdinalIgnoreCase))
            {
                SelectReasoningEffort(view, current, null);
                return;
            }
            var supported = current.ReasoningEfforts.FirstOrDefault(e =>
                string.Equals(e, argument, StringComparison.OrdinalIgnoreCase));
            if (supported is null)
            {
                view.AddMarkup($"[yellow]Unknown reasoning effort '{TerminalMarkup.Escape(argument)}'.[/] " +
                    $"Supported: {TerminalMarkup.Escape(string.Join(", ", current.ReasoningEfforts.Prepend(DefaultReasoningOption)))}");
                return;
            }
            SelectReasoningEffort(view, current, supported);
            return;
        }

        var entries = current.ReasoningEfforts.Prepend(DefaultReasoningOption).ToList();
        var picker = new Picker<string>(
            $"Reasoning effort ({current.DisplayName})",
            entries.Select(option => new PickerItem<string>(option, option, (value, _) => RenderReasoningPickerRow(current, value))))
        {
            TerminalRows = view.Height,
            EmptyText = "No reasoning efforts match",
            CountLabel = "efforts",
        };
        // Starts the selection on the row matching the model's present effort.
        picker.SelectFirst(option => IsCurrentReasoningOption(current, option));
        picker.Changed += view.RequestRender;
        picker.Cancelled += () =>
        {
            view.CloseModal(picker);
            view.AddMarkup("[dim]Reasoning effort unchanged.[/]");
            view.AddBlank();
        };
        picker.Selected += option =>
        {
            view.CloseModal(picker);
            // The default row is mapped back to a null effort before it is applied.
            SelectReasoningEffort(view, current, option == DefaultReasoningOption ? null : option);
            view.AddBlank();
        };
        view.ShowModal(picker, requestAttention: false);
    }

    /// <summary>
    /// The "default" row counts as current when the model has no non-default effort; any other row
    /// must equal that effort, ignoring case.
    /// </summary>
    private static bool IsCurrentReasoningOption(ModelInfo model, string option) =>
        option == DefaultReasoningOption
            ? IsDefaultReasoningEffort(model)
            : string.Equals(ReplView.NonDefaultReasoningEffort(model), option, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The default row's second column shows the definition's own default effort, or "provider
    /// default" when the definition names none.
    /// </summary>
    private static string RenderReasoningPickerRow(ModelInfo model, string option)
    {
        var label = option == DefaultReasoningOption
            ? option + "\t\x1b[2m" + (model.Definition.DefaultReasoningEffort ?? "provider default") + "\x1b[0m"
            : option + "\t";
        var current = IsCurrentReasoningOption(model, option) ? "\x1b[32mcurrent\x1b[0m" : "";
        return label + "\t" + current;
    }

    /// <summary>
    /// Builds a copy of the model with the requested effort and does nothing if it equals the
    /// model. During a turn it replaces any queued switch. Otherwise it is applied at once and
    /// autosaved; unlike ApplyModelSwitch, nothing is written to AiSettings.
    /// </summary>
    private void SelectReasoningEffort(ReplView view, ModelInfo model, string? effort)
    {
        var updated = new ModelInfo(model.Provider, model.Definition, effort);
        // Both a null effort and the definition's own default are shown as "default".
        var displayedEffort = ReplView.NonDefaultReasoningEffort(updated) ?? DefaultReasoningOption;
        if (model.Equals(updated))
        {
            view.AddMarkup("[dim]Reasoning effort is already " + TerminalMarkup.Escape(displayedEffort) + ".[/]");
            return;
        }

        if (_activeTurnCts is not null)
        {
            _pendingModelSwitch = updated;
            view.AddMarkup("[dim]Reasoning effort " + TerminalMarkup.Escape(displayedEffort) + " queued for end of turn.[/]");
            return;
        }

        InitializeSelectedModel(updated, ComponentSettings<AiSettings>.Current.DefaultSystemPrompt);
        view.UpdateModel(updated);
        Autosave();
        view.AddMarkup($"[green]Reasoning effort set to {TerminalMarkup.Escape(displayedEffort)}[/] [dim]({TerminalMarkup.Escape(updated.DisplayName)})[/]");
    }

    private void ShowSettingsPicker(ReplView view, string? query = null) => _settingsUi.Show(view, query);

    private void ShowKeys(ReplView view)
    {
        // Bindings come from the current CLI settings, the same source Run used for the editor
        // keymap.
        var bindings = ComponentSettings<CliSettings>.Current.Keybindings;
        if (bindings is null || bindings.Count == 0)
        {
            view.AddMarkup("[yellow]No key bindings configured.[/]");
            return;
        }
        view.AddMarkup("[dim]Scroll with the mouse wheel; click a tool header to fold/unfold it. Drag to select and release to copy (OS clipboard; terminal fallback where allowed). Esc clears selection; Ctrl+C copies and clears. Hold Shift for native terminal selection where supported.[/]");
        view.AddMarkup("[cyan]Key bindings:[/]");
        // Sorted by action name so the listing does not depend on the order in the settings.
        foreach (var b in bindings.OrderBy(b => b.Action.ToString()))
            view.AddMarkup($"  [yellow]{TerminalMarkup.Escape(b.Key)}[/] [dim]→[/] {b.Action}");
    }

    /// <summary>
    /// Returns true when the submission was consumed and must not be queued. CancelTurn first
    /// withdraws a pending steering message and only cancels the active turn if there was none.
    /// Non-command text is consumed only when TrySteer accepts it; otherwise it reaches the main
    /// loop as a normal prompt.
    /// </summary>
    internal bool HandleSteeringSubmission(EditorSubmit submission)
    {
        if (submission.Action == KeyAction.CancelTurn)
            return (_session?.TryCancelSteering() ?? false) || CancelActiveTurn();
        return submission.Action == KeyAction.Submit && !string.IsNullOrWhiteSpace(submission.Text) &&
            !submission.Text.StartsWith('/') && (_session?.TrySteer(submission.Text) ?? false);
    }

    /// <summary>
    /// Reads the field once, so a concurrent clear cannot change it between the check and Cancel.
    /// ObjectDisposedException covers a token its owner has already disposed. Returns false when
    /// nothing was cancelled.
    /// </summary>
    private bool CancelActiveTurn()
    {
        var turnCts = _activeTurnCts;
        if (turnCts is null || turnCts.IsCancellationRequested) return false;
        try { turnCts.Cancel(); return true; }
        catch (ObjectDisposedException) { return false; }
    }

    /// <summary>
    /// Returns true only for Quit and Eof, which end the main loop; every other action runs and
    /// returns false.
    /// </summary>
    private bool DispatchKeyAction(KeyAction action, ReplView view)
    {
        switch (action)
        {
            case KeyAction.Quit:
            case KeyAction.Eof:
                return true;  // leave the loop
            case KeyAction.CancelTurn:
                CancelActiveTurn();
                return false;
            case KeyAction.SwitchModel:
                SwitchModel(view);
                return false;
            case KeyAction.ListSessions:
                ListSessions(view);
                return false;
            case KeyAction.NewSession:
                NewSession(view);
                return false;
            case KeyAction.RestartSession:
                RestartSession();
                return false;
            default:
                return false;
        }
    }

    /// <summary>
    /// Built-in names are matched first, and any other name is looked up among discovered commands.
    /// Those run synchronously with a linked token registered as the active turn, so Esc can cancel
    /// them. Exceptions become messages in the view, and cancellation through the outer token is
    /// silent.
    /// </summary>
    private void HandleSlashCommand(string input, ReplView view, CancellationToken ct)
    {
        var (command, arguments) = SlashCommands.Parse(input);
        // First whitespace-separated word of the arguments. For example "/model  Foo bar" gives
        // firstArg "Foo" and lowerArg "foo".
        var firstArg = arguments.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
        var lowerArg = firstArg.ToLowerInvariant();

        try
        {
            switch (command)
            {
                case "/model":
                    // Pass the user typed to the picker as a query; empty / whitespace
                    // falls through to the bare picker listing every model.
                    SwitchModel(view, string.IsNullOrEmpty(lowerArg) ? null : lowerArg);
                    break;
                case "/reasoning":
                    SwitchReasoningEffort(view, lowerArg);
                    break;
                case "/tools":
                    // /tools receives the whole argument string as its query, while /sessions and
                    // /settings receive only the first word.
                    ListTools(view, arguments);
                    break;
                case "/sessions":
                    ListSessions(view, firstArg);
                    break;
                case "/compact":
                    CompactSession(view, arguments, ct);
                    break;
                case "/settings":
                    ShowSettingsPicker(view, firstArg);
                    break;
                case "/new":
                    NewSession(view);
                    break;
                case "/restart":
                    RestartSession();
                    break;
                case "/keys":
                    ShowKeys(view);
                    break;
                default:
                    // Custom commands get the unconfigured context when no session exists, so they
                    // can run before a model is chosen.
                    var customCommand = _commands?.Find(command);
                    if (customCommand is not null)
                    {
                        using var turnCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                        Interlocked.Exchange(ref _activeTurnCts, turnCts);
                        try { customCommand.ExecuteAsync(new CommandContext(this, view, arguments, _sessionContext ?? _unconfiguredSession), turnCts.Token).GetAwaiter().GetResult(); }
                        finally { Interlocked.Exchange(ref _activeTurnCts, null); }
                    }
                    else if (command == "/quit")
                        view.AddMarkup("[yellow]Unknown command /quit.[/] Did you mean /exit?");
                    else
                        view.AddMarkup($"[yellow]Unknown command.[/] Try {TerminalMarkup.Escape(_commands?.Hint ?? "")}");
                    break;
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { view.AddMarkup("[dim]Command cancelled.[/]"); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex) { view.AddMarkup("[red]Command failed:[/] " + TerminalMarkup.Escape(ex.Message)); }

        view.AddBlank();
    }

    /// <summary>
    /// Opens a tool picker in which each row previews its permission state. A throwaway
    /// ToolCallContext with empty JSON input is checked against the global permissions plus this
    /// session's. Load and unload actions change the catalog, autosave, and rebuild the rows with
    /// the selection kept on the same tool.
    /// </summary>
    private void ListTools(ReplView view, string query)
    {
        if (_session == null)
        {
            view.AddMarkup("[yellow]Select a model with /model before listing session tools.[/]");
            return;
        }
        var catalog = _session.SessionContext.ToolCatalog;
        // Before the first prompt there is no current iteration, so a temporary one over the
        // catalog's available tools is built for the previews.
        var iteration = _session.CurrentIteration
            ?? new IterationContext([], catalog.AvailableTools, _session.SessionContext);
        // Global entries come first, followed by the permissions granted in this session, in one
        // array.
        var permissions = ComponentSettings<AiSettings>.Current.ToolPermissions
            .Select(entry => new ToolPermission { Key = entry.Key, Permission = entry.Permission })
            .Concat(_session.GetSessionState("").Permissions)
            .ToArray();
        // Empty object input: the preview only needs each tool's approval key.
        var previewInput = JsonSerializer.SerializeToElement(new Dictionary<string, object>());

        // Returns null when the approval request cannot be built from empty input, instead of
        // letting the exception break the picker.
        ToolPermissionState? Preview(ResolvedTool tool)
        {
            try
            {
                var context = new ToolCallContext(iteration, "permission-preview", tool.Name, previewInput, permissions);
                return context.CheckPermission(tool.GetApprovalRequest(context).Key);
            }
            catch { return null; }
        }

        var picker = ToolPicker.Create(ToolPicker.Items(catalog, null, Preview), query);
        picker.TerminalRows = view.Height;
        if (_session.CurrentIteration is null)
            picker.EmptyText = "Tools are discovered when the first prompt runs.";
        picker.Changed += view.RequestRender;
        picker.Cancelled += () => view.CloseModal(picker);
        picker.Selected += _ => view.CloseModal(picker);
        picker.ActionTriggered += (action, row) =>
        {
            // Only load and unload are handled; other actions and empty rows are ignored.
            if (row is null || action.Id is not ("load" or "unload")) return;
            try
            {
                if (action.Id == "load") catalog.LoadTools([row.Name]);
                else catalog.UnloadTool(row.Name);
                Autosave();
                picker.SetItems(ToolPicker.Items(catalog, null, Preview));
                picker.SelectFirst(item => item.Name == row.Name);
            }
            catch (Exception ex)
            {
                view.AddMarkup("[yellow]" + TerminalMarkup.Escape(ex.Message) + "[/]");
                view.AddBlank();
            }
        };
        view.ShowModal(picker, requestAttention: false);
    }

    /// <summary>
    /// Lists the sessions stored for the current working directory. Choosing one loads it, and the
    /// delete action removes it while the picker stays open.
    /// </summary>
    private void ListSessions(ReplView view, string query = "")
    {
        var sessions = new List<SessionSummary>();
        // A store failure ends the command with a message and opens no picker.
        try { sessions = _store.List(_workingDirectory).ToList(); }
        catch (Exception ex) { view.AddMarkup("[red]Failed to list sessions:[/] " + TerminalMarkup.Escape(ex.Message)); return; }

        if (sessions.Count == 0)
        {
            view.AddMarkup("[dim]No saved sessions for this directory.[/]");
            return;
        }

        // The current session is marked by comparing ids, and the query filters the initial list.
        var picker = new Picker<SessionSummary>("Resume session", ToSessionPickerItems(sessions), item => item.Value.Id == _sessionId, query)
        {
            TerminalRows = view.Height,
            EmptyText = "No sessions match",
            CountLabel = "sessions",
        };
        picker.AddAction(PickerAction<SessionSummary>.Control('d', "delete", "delete", true));
        picker.Changed += view.RequestRender;
        picker.ActionTriggered += (action, session) =>
        {
            if (action.Id == "delete" && session is not null) DeleteSessionFromPicker(view, picker, sessions, session);
        };
        picker.Cancelled += () =>
        {
            view.CloseModal(picker);
            view.AddMarkup("[dim]Session picker cancelled.[/]");
            view.AddBlank();
        };
        picker.Selected += session =>
        {
            view.CloseModal(picker);
            LoadSession(session.Id, view);
        };
        view.ShowModal(picker, requestAttention: false);
    }

    /// <summary>
    /// The current session cannot be deleted. After a delete from the store, the local list is
    /// trimmed and pushed back to the picker, and the picker closes once the list is empty.
    /// </summary>
    private void DeleteSessionFromPicker(ReplView view, Picker<SessionSummary> picker, List<SessionSummary> sessions, SessionSummary session)
    {
        if (session.Id == _sessionId)
        {
            view.AddMarkup("[yellow]Cannot delete the current session.[/]");
            view.AddBlank();
            return;
        }

        try
        {
            _store.Delete(session.Id);
            sessions.RemoveAll(s => s.Id == session.Id);
            picker.SetItems(ToSessionPickerItems(sessions));
            if (sessions.Count == 0)
            {
                view.CloseModal(picker);
                view.AddMarkup("[dim]Deleted session. No saved sessions remain for this directory.[/]");
                view.AddBlank();
            }
            else
            {
                view.AddMarkup("[dim]Deleted session " + TerminalMarkup.Escape(session.Id) + ".[/]");
                view.AddBlank();
            }
        }
        catch (Exception ex)
        {
            view.AddMarkup("[red]Failed to delete session:[/] " + TerminalMarkup.Escape(ex.Message));
            view.AddBlank();
        }
    }

    /// <summary>
    /// The search text includes the ISO update time, so sessions can also be filtered by date.
    /// </summary>
    private IEnumerable<PickerItem<SessionSummary>> ToSessionPickerItems(IEnumerable<SessionSummary> sessions)
    {
        return sessions.Select(s => new PickerItem<SessionSummary>(
            s,
            $"{s.Id} {s.Summary} {s.Provider} {s.Model} {s.Provider}/{s.Model} {s.Updated:O}",
            (session, selected) => RenderSessionPickerRow(session)));
    }

    /// <summary>
    /// Columns: the summary with the id in dim style (or just the id when untitled), local update
    /// time as yyyy-MM-dd HH:mm, message count, provider/model (or the model alone when no provider
    /// is stored), and the current marker.
    /// </summary>
    private string RenderSessionPickerRow(SessionSummary session)
    {
        var title = string.IsNullOrWhiteSpace(session.Summary) ? session.Id : session.Summary + " \x1b[2m" + session.Id + "\x1b[0m";
        var updated = session.Updated.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
        var messages = $"{session.MessageCount} msgs";
        var model = string.IsNullOrWhiteSpace(session.Provider) ? session.Model : session.Provider + "/" + session.Model;
        var current = session.Id == _sessionId ? "\x1b[32mcurrent\x1b[0m" : "";
        return $"{title}\t\x1b[2m{updated}\x1b[0m\t\x1b[2m{messages}\x1b[0m\t\x1b[2m{model}\x1b[0m\t{current}";
    }

    /// <summary>
    /// Order matters: the outgoing session is autosaved before SwitchToSession disposes it. The
    /// loaded state's model must be resolvable through AiSettings, otherwise an exception is thrown
    /// after that save.
    /// </summary>
    private void LoadSession(string id, ReplView view)
    {
        if (id == _sessionId)
        {
            view.AddMarkup("[dim]Already on that session.[/]");
            return;
        }
        SessionState? state;
        try { state = _store.Load(id); }
        catch (Exception ex) { view.AddMarkup("[red]Failed to load session:[/] " + TerminalMarkup.Escape(ex.Message)); return; }
        if (state is null) { view.AddMarkup($"[yellow]No session found with id '{TerminalMarkup.Escape(id)}'.[/] [dim](see /sessions)[/]"); return; }

        // Persist the session we're leaving before swapping, then restore the loaded session's
        // reasoning effort. Auto-save may write the same state again; it remains idempotent.
        Autosave();
        var modelInfo = ComponentSettings<AiSettings>.Current.GetModelInfo(state.Provider, state.Model)
                        ?? throw new Exception($"Model '{state.Model}' from session not found among available models.");
        // Rebuilt with the session's saved reasoning effort instead of the resolved model's own.
        var resumedModel = new ModelInfo(modelInfo.Provider, modelInfo.Definition, state.ReasoningEffort);
        SwitchToSession(state, resumedModel, view);
        // History is cleared after the switch and the loaded messages are then replayed into the
        // emptied scrollback.
        view.ClearHistory();
        ReplayHistory();
    }

    /// <summary>
    /// Saves the outgoing session first, then requires a model. The new session keeps the current
    /// model and working directory and gets a fresh id.
    /// </summary>
    private void NewSession(ReplView view)
    {
        Autosave();   // keep the outgoing session
        if (_model == null)
        {
            view.AddMarkup("[yellow]Select a model with /model before starting a new session.[/]");
            return;
        }
        SwitchToSession(new SessionState
        {
            Id = FileSessionStore.NewId(),
            Created = DateTimeOffset.UtcNow,
            WorkingDirectory = _workingDirectory,
        }, _model, view);
        view.ClearHistory();
        view.AddMarkup("[green]Started new session " + TerminalMarkup.Escape(_sessionId) + ".[/]");
    }

    // Abandon a pending restart with an error and drop its checkpoint.
    private void CompleteRestart(string error)
    {
        // Resolves the pending restart request on the live session with the error text.
        RestartHandoff.CompletePending(_session, error);
        // Lets Autosave write again after the checkpoint save had closed it off.
        _handoffSaved = false;
        if (_restartCheckpoint is not null)
        {
            // Keep the live conversation retryable even if this process stays alive after a failed
            // handoff; remove its private successor checkpoint, not the conversation itself.
            try { _store.Delete(_restartCheckpoint); } catch { }
            _restartCheckpoint = null;
        }
        _view?.AddMarkup("[red]" + TerminalMarkup.Escape(error) + "[/]");
        // Saves the session with the restart failure recorded, which works now that _handoffSaved
        // is false again.
        Autosave();
    }

    /// <summary>
    /// Manual restart. It autosaves, then saves once more under the lock while setting
    /// _handoffSaved so no later autosave writes over that save, and finally sets the flag that
    /// ends the main loop. No separate checkpoint is created here, so _restartCheckpoint is not set
    /// by this path.
    /// </summary>
    private void RestartSession()
    {
        if (_session is null)
        {
            _view?.AddMarkup("[yellow]Select a model before restarting the session.[/]");
            return;
        }
        Autosave();
        lock (_saveLock)
        {
            try
            {
                _store.Save(_session.GetSessionState(_summary));
                _handoffSaved = true;
            }
            catch (Exception ex) { _view?.AddMarkup("[red]Restart save failed:[/] " + TerminalMarkup.Escape(ex.Message)); return; }
        }
        _view?.AddMarkup("[dim]Restarting to load new plugins…[/]");
        _view?.Render();
        _restartRequested = true;
    }

    /// <summary>
    /// Replaces the live session entirely. Ids and model are set, the old session is disposed, and
    /// a new one is built from the state with any pending restart handoff abandoned. Hooks, title
    /// and meters are wired to it afterwards.
    /// </summary>
    private void SwitchToSession(SessionState state, ModelInfo model, ReplView view)
    {
        _sessionId = state.Id;
        _sessionCreated = state.Created;
        _model = model;
        DisposeSession();
        _session = AgentSession.FromState(state, model, ComponentSettings<AiSettings>.Current.DefaultSystemPrompt);
        RestartHandoff.AbandonPending(_session);
        // Here a new state is created when none is stored, unlike the constructor, so the previous
        // session's title is not carried over.
        _cliState = _session.SessionContext.GetOrCreate("OpenTap.Ai.Cli.Session", () => new CliSessionState());
        _cliState.Title = state.Summary ?? "";
        _activity = SessionActivity.Idle;
        UpdateSessionTitle();
        _session.ApproveToolAsync = ApproveToolAsync;
        _session.OnEvent += RenderEvent;
        view.UpdateModel(model);
        RestoreTokenUsage(view);
    }

    // Restore the running totals and cost to the meters. Used on startup (when a conversation is
    // resumed) and after switching sessions.
    internal void RestoreTokenUsage(ReplView view)
    {
        // Without a session, zeroed snapshots are shown, which resets the meters.
        var u = _session?.Usage ?? new TokenUsageSnapshot();
        view.UpdateTokens(u.InputTokens, u.OutputTokens, u.CacheReadTokens, u.CacheCreationTokens);
        view.UpdateCost(_session?.Cost ?? new SessionCost());
    }

    /// <summary>
    /// The field is cleared before disposal, so callbacks see no session from then on. The context
    /// is disposed in a finally even if the session's own Dispose throws.
    /// </summary>
    private void DisposeSession()
    {
        var session = _session;
        _session = null;
        if (session is null) return;
        try { session.Dispose(); }
        finally { session.SessionContext.Dispose(); }
    }

    /// <summary>
    /// Maps agent events onto the view. _activeMarkdown and _activeReasoning hold the blocks
    /// currently being appended to; any event that starts a new section resets them, so the next
    /// text opens a fresh block. Tool calls move through _toolGroups from Begin and End to Output.
    /// TurnComplete and Cancelled autosave and finish any tool spinners that are left.
    /// </summary>
    private void RenderEvent(AgentEvent evt)
    {
        var view = _view;
        // Events that arrive while no view exists are dropped.
        if (view == null) return;

        switch (evt)
        {
            case AgentEvent.CompactionStarted:
                _activeMarkdown = null;
                _activeReasoning = null;
                view.AddMarkup("[dim]Compacting context…[/]");
                break;
            case AgentEvent.CompactionCompleted:
                view.AddMarkup("[dim]Context compacted. Original history retained.[/]");
                // Saved right after compaction so the store holds the compacted context.
                Autosave();
                break;
            case AgentEvent.CompactionFailed failure:
                view.AddMarkup(failure.IsCancelled
                    ? "[dim]Compaction cancelled; previous context retained.[/]"
                    : "[yellow]Compaction failed; previous context retained.[/]");
                break;
            case AgentEvent.TokenUsage u:
                view.UpdateTokens(u.InputTokens, u.OutputTokens, u.CacheReadTokens, u.CacheCreationTokens);
                view.UpdateCost(u.SessionCost);
                break;

            case AgentEvent.AssistantReasoning reasoning:
                // Reasoning can arrive before the visible answer; keep it in its own dim block.
                if (!ComponentSettings<CliSettings>.Current.ShowReasoning) break; // Hidden by the `ShowReasoning` setting.
                // Consecutive reasoning deltas append to one dim block until text, a tool call or
                // a turn boundary clears it.
                if (_activeReasoning == null)
                    _activeReasoning = view.AddDim(reasoning.Text);
                else
                    _activeReasoning.Append(reasoning.Text);
                view.RequestRender();
                break;

            case AgentEvent.AssistantText text:
                // Visible text ends the reasoning block, so reasoning that follows starts a new
                // one.
                _activeReasoning = null;
                var ActiveMarkdown = _activeMarkdown;
                if (ActiveMarkdown == null)
                {
                    ActiveMarkdown = view.AddMarkdown(text.Text);
                    _activeMarkdown = ActiveMarkdown;
                }
                else
                {
                    ActiveMarkdown.Append(text.Text);
                }
                view.RequestRender();
                break;

            case AgentEvent.ToolCallBegin begin:
                // Begin creates the group with empty arguments, so a spinner shows before the
                // arguments are known.
                _activeMarkdown = null;
                _activeReasoning = null;
                // The call's arguments aren't known yet.
                _toolGroups[begin.Id] = CreateToolCallSlot(view, begin.Name, "", null);
                break;

            case AgentEvent.ToolCallEnd toolCall:
                _activeMarkdown = null;
                // a tool's arguments may arrive as an unparseable JSON fragment; normalize them
                // before display.
                var argumentsJson = toolCall.NormalizedArguments();

                var title = $"\uF425 {toolCall.Name}";
                var detail = FormatToolArgs(toolCall.Name, argumentsJson);
                var subtitle = string.IsNullOrWhiteSpace(detail) ? null : detail;
                // When Begin already created the slot, only its title, subtitle and stored data
                // change. A call that arrives without a Begin gets its group created here.
                if (_toolGroups.TryGetValue(toolCall.Id, out var slot))
                {
                    slot.Group.Title = title;
                    slot.Group.Subtitle = subtitle;
                    var scriptContent = TryComposeScriptCall(toolCall.Name, argumentsJson, view, slot.Group.Content, slot.Slot);
                    // The file is read now, before the tool runs, so the write diff can compare
                    // against the earlier content.
                    _toolGroups[toolCall.Id] = slot with { ArgumentsJson = argumentsJson, PreContent = SnapshotToolFile(toolCall.Name, argumentsJson), ScriptContent = scriptContent };
                }
                else _toolGroups[toolCall.Id] = CreateToolCallSlot(view, toolCall.Name, argumentsJson, SnapshotToolFile(toolCall.Name, argumentsJson));
                break;

            case AgentEvent.ToolExecutionStarted started:
                // Starts the reveal timer, which expands the group after one second of execution
                // unless it finished or was already expanded; ToolOutput disposes it.
                if (!_toolGroups.TryGetValue(started.Id, out var ActiveSlot)) break;
                var reveal = new ToolReveal(ActiveSlot.Group, view.RequestRender);
                _toolGroups[started.Id] = ActiveSlot with { Reveal = reveal };
                reveal.Start();
                break;

            // Output deltas are collected raw and the whole text is sanitized again on each delta,
            // so an escape sequence split across deltas is handled once complete.
            case AgentEvent.ToolOutputDelta delta:
                if (!_toolGroups.TryGetValue(delta.Id, out var previewSlot)) break;
                var preview = previewSlot.Preview;
                var raw = previewSlot.PreviewRaw;
                if (preview == null || raw == null)
                {
                    preview = new Text("", wrap: true);
                    raw = new StringBuilder();
                    view.AddTo(previewSlot.Slot, preview);
                    _toolGroups[delta.Id] = previewSlot with { Preview = preview, PreviewRaw = raw };
                }
                raw.Append(delta.Text);
                preview.Content = TextMeasure.SanitizeOutput(raw.ToString());
                view.RequestRender();
                break;

            // Final output replaces the preview. Status, reveal timer and spinner are torn down
            // and the slot is cleared, then the result is drawn by tool kind: script panel, edit
            // or write diff on success, or plain text.
            case AgentEvent.ToolOutput output:
                UpdateSessionTitle();
                // A tool may have switched branches or committed, so the branch shown in the view
                // is refreshed.
                view.RefreshGitBranch();
                if (_toolGroups.TryGetValue(output.Id, out var ActiveGroup))
                {
                    ActiveGroup.Group.Status = output.IsError ? "Error" : "";
                    ActiveGroup.Reveal?.Dispose();
                    ActiveGroup.Spinner.Stop();
                    ActiveGroup.Spinner.Dispose();
                    ActiveGroup.Group.SpinnerFrame = null;
                    ActiveGroup.Slot.Clear();

                    var ScriptContent = ActiveGroup.ScriptContent;
                    if (ScriptContent is not null)
                    {
                        CompleteScriptCall(output, view, ScriptContent, ActiveGroup.Slot);
                    }
                    else if ((output.Name == "edit" || output.Name == "write"))
                    {
                        if (output.IsError)
                            RenderToolOutput(output, view, ActiveGroup.Slot);
                        else
                            RenderEditDiff(output.Name, ActiveGroup.ArgumentsJson, view, ActiveGroup.PreContent, ActiveGroup.Group.Content);
                    }
                    else RenderToolOutput(output, view, ActiveGroup.Slot);
                    view.RequestRender();
                    _toolGroups.Remove(output.Id);
                    break;
                }
                
                // Output for an id that is not being tracked gets its own new group.
                var group = view.AddToolGroup($"\uF425 {output.Name}", output.Name);
                group.Status = output.IsError ? "Error" : "";
                RenderToolOutput(output, view, group.Content);
                break;

            case AgentEvent.SteeringChanged:
                view.RequestRender();
                break;

            case AgentEvent.SteeringDelivered delivered:
                _activeMarkdown = null;
                _activeReasoning = null;
                // Steering that reaches the model is echoed as a user message at the point it was
                // delivered.
                view.AddUserMessage(delivered.Text, 0);
                view.AddBlank();
                break;

            case AgentEvent.TurnComplete:
                _activeMarkdown = null;
                _activeReasoning = null;
                StopToolSpinners();
                view.EndTurn();
                Autosave();
                break;

            case AgentEvent.Cancelled:
                _activeMarkdown = null;
                _activeReasoning = null;
                StopToolSpinners("Cancelled");
                view.EndTurn();
                Autosave();
                break;
        }
    }

    /// <summary>
    /// Immutable record per call. Updates use with-expressions stored back into _toolGroups, so a
    /// copy taken earlier does not see fields set later, such as Preview or Reveal.
    /// </summary>
    private sealed record ToolCallSlot(
        ToolCallGroup Group,
        Container Slot,
        Spinner Spinner,
        string ArgumentsJson,
        string? PreContent,
        Container? ScriptContent,
        Text? Preview = null,
        StringBuilder? PreviewRaw = null,
        ToolReveal? Reveal = null
    );

    /// <summary>
    /// One-shot timer that expands a tool group after a second of execution. _sync orders the timer
    /// callback against Dispose: once Dispose has set _finished, a late callback does nothing.
    /// Dispose asks the group to collapse only an automatic expansion.
    /// </summary>
    private sealed class ToolReveal : IDisposable
    {
        private readonly ToolCallGroup _group;
        private readonly Action _requestRender;
        private readonly object _sync = new();
        private Timer? _timer;
        private bool _finished;
        public ToolReveal(ToolCallGroup group, Action requestRender) => (_group, _requestRender) = (group, requestRender);
        public void Start()
        {
            lock (_sync)
            {
                if (_finished || _timer is not null) return;
                // The period is infinite, so the timer fires once.
                _timer = new Timer(_ => Reveal(), null, TimeSpan.FromSeconds(1), Timeout.InfiniteTimeSpan);
            }
        }
        private void Reveal()
        {
            lock (_sync)
            {
                if (_finished || _group.Expanded) return;
                _group.AutoExpand();
            }
            // The render request is made outside the lock.
            _requestRender();
        }
        public void Dispose()
        {
            lock (_sync)
            {
                _finished = true;
                _timer?.Dispose(); _timer = null;
                _group.CollapseIfAutoExpanded();
            }
        }
    }

    /// <summary>
    /// Creates the visible group with an empty inner slot for output. For script and compile calls,
    /// the group's content is replaced by a code panel that contains the slot. A cyan spinner
    /// writes its frames into the group header until output arrives.
    /// </summary>
    private ToolCallSlot CreateToolCallSlot(ReplView view, string name, string argumentsJson, string? preContent)
    {
        var title = $"\uF425 {name}";
        var detail = FormatToolArgs(name, argumentsJson);
        var subtitle = string.IsNullOrWhiteSpace(detail) ? null : detail;
        var startGroup = view.AddToolGroup(title, name);
        startGroup.Subtitle = subtitle;
        var startSlot = new Container();
        view.AddTo(startGroup.Content, startSlot);
        var scriptContent = TryComposeScriptCall(name, argumentsJson, view, startGroup.Content, startSlot);
        var spinner = new Spinner(view.RequestRender, style: "\x1b[36m");
        spinner.FrameChanged += frame => startGroup.SpinnerFrame = frame;
        spinner.Start();
        view.RequestRender();
        return new ToolCallSlot(startGroup, startSlot, spinner, argumentsJson, preContent, scriptContent);
    }
    /// <summary>
    /// Finishes every call still tracked when a turn completes or is cancelled. Spinner and reveal
    /// stop, and the status text is set as the group status and written into the cleared slot.
    /// </summary>
    private void StopToolSpinners(string status = "Stopped without a result")
    {
        foreach (var entry in _toolGroups.Values)
        {
            entry.Group.Status = status;
            entry.Reveal?.Dispose();
            entry.Spinner.Stop();
            entry.Spinner.Dispose();
            entry.Group.SpinnerFrame = null;
            entry.Slot.Clear();
            entry.Slot.Add(new Text(status, wrap: true));
        }
        _toolGroups.Clear();
    }

    private void ReplayStartupHistory()
    {
        // Replay a resumed session unless it still waits for a model to be selected; after a
        // manual restart, show the /restart command that caused it.
        if (_resumed && _pendingState is null) ReplayHistory();
        // The echoed /restart follows the replayed history, and it is skipped when the restart
        // continues a turn.
        if (_manualRestart && _resumed && !_continueTurn) { _view?.AddUserMessage("/restart", 0); _view?.AddBlank(); }
    }

    // Re-render a loaded session's messages into the scrollback. Called on startup when resuming
    // via --resume, and after /sessions <id> switches sessions. Honours message roles so prior
    // user prompts are highlighted, not just the agent's text replies.
    private void ReplayHistory()
    {
        var view = _view;
        if (view == null) return;
        if (_session == null) return;
        var history = _session.Messages;
        if (history.Count == 0) return;

        // The summary part is left out when the session has no title.
        var summaryPart = string.IsNullOrEmpty(_summary) ? "" : " · " + TerminalMarkup.Escape(_summary);
        view.AddMarkup($"[dim]── Resumed session {TerminalMarkup.Escape(_sessionId)}{summaryPart} · {history.Count} messages ──[/]");
        view.AddBlank();

        // Tool results sit in later user messages; indexing them by tool-use id pairs each ToolUse
        // block with its result. Duplicate ids keep the first result.
        var resultsById = history.SelectMany(m => m.Content).OfType<ContentBlock.ToolResult>()
            .GroupBy(r => r.ToolUseId).ToDictionary(g => g.Key, g => g.First());
        // These two flags place blank lines: one goes before a user message only if assistant
        // content was drawn since the previous user message, and one after the last block.
        bool renderedAny = false;
        bool sawAssistantContent = false;
        foreach (var message in history)
        {
            if (message.Role == MessageRole.User)
            {
                var textBlocks = message.Content.OfType<ContentBlock.Text>().ToList();
                int imageCount = message.Content.OfType<ContentBlock.Image>().Count();
                int fileCount = message.Content.OfType<ContentBlock.File>().Count();
                if (textBlocks.Count == 0 && imageCount == 0 && fileCount == 0) continue;      // tool_result-only user turn
                if (renderedAny && sawAssistantContent) view.AddBlank();
                view.AddUserMessage(string.Join("\n", textBlocks.Select(t => t.Value)), imageCount);
                if (fileCount > 0) view.AddMarkup($"[dim]  ({fileCount} file attachment{(fileCount == 1 ? "" : "s")})[/]");
                view.AddBlank();
                renderedAny = true;
                sawAssistantContent = false;
                continue;
            }

            bool rendered = false;
            foreach (var block in message.Content)
            {
                if (block is ContentBlock.Text text)
                {
                    view.AddMarkdown(text.Value);
                    rendered = true;
                    continue;
                }
                if (block is not ContentBlock.ToolUse toolCall) continue;
                var argumentsJson = toolCall.NormalizedArguments();
                var title = $"\uF425 {toolCall.Name}";
                var detail = FormatToolArgs(toolCall.Name, argumentsJson);
                var subtitle = string.IsNullOrWhiteSpace(detail) ? null : detail;
                var group = view.AddToolGroup(title, toolCall.Name);
                group.Subtitle = subtitle;
                // A call with no stored result is marked as such instead of shown as success.
                group.Status = resultsById.TryGetValue(toolCall.Id, out var paired)
                    ? (paired.IsError ? "Error" : "")
                    : "No stored result";
                var historySlot = new Container();
                view.AddTo(group.Content, historySlot);
                // Script calls get the same code panel as during a live turn.
                var scriptContent = TryComposeScriptCall(toolCall.Name, argumentsJson, view, group.Content, historySlot);

                // edit/write: redraw the diff from the stored arguments; the pre-edit file isn't
                // stored, so no pre-content is passed.
                var isEdit = toolCall.Name is "edit" or "write";
                if (isEdit && paired is not null && !paired.IsError)
                {
                    RenderEditDiff(toolCall.Name, argumentsJson, view, null, group.Content);
                    rendered = true;
                    continue;
                }

                // Script calls fill the panel's slot with the stored result or a "No stored
                // result" note, then invalidate the panel as the live path does.
                if (scriptContent is not null)
                {
                    if (resultsById.TryGetValue(toolCall.Id, out var scriptResult))
                        CompleteScriptCall(new AgentEvent.ToolOutput(toolCall.Id, toolCall.Name, scriptResult.Content, scriptResult.IsError), view, scriptContent, historySlot);
                    else { view.AddTo(historySlot, new Text("No stored result", true)); scriptContent.Invalidate(); }
                }
                else if (resultsById.TryGetValue(toolCall.Id, out var result))
                    RenderToolOutput(new AgentEvent.ToolOutput(toolCall.Id, toolCall.Name, result.Content, result.IsError), view, historySlot);
                else view.AddTo(historySlot, new Text("No stored result", true));
                rendered = true;
            }
            if (rendered) { renderedAny = true; sawAssistantContent = true; }
        }
        if (renderedAny && sawAssistantContent) view.AddBlank();
    }
    internal static int StartLineOf(string haystack, string needle)
    {
        if (string.IsNullOrEmpty(haystack) || string.IsNullOrEmpty(needle)) return 1;
        int idx = haystack.IndexOf(needle, StringComparison.Ordinal);
        return idx < 0 ? 1 : CountLines(haystack, idx);
    }

    /// <summary>
    /// Counts the newlines strictly before charIndex, limited to the text length.
    /// </summary>
    private static int CountLines(string text, int charIndex)
    {
        int line = 1;
        for (int i = 0, n = System.Math.Min(charIndex, text.Length); i < n; i++)
            if (text[i] == '\n') line++;
        return line;
    }

    private static void RenderToolOutput(AgentEvent.ToolOutput output, ReplView view, Container slot)
    {
        // Only text blocks are shown, joined by newlines and sanitized; images and files become a
        // count note.
        var text = TextMeasure.SanitizeOutput(string.Join("\n", output.Content.OfType<ContentBlock.Text>().Select(x => x.Value)));

        // tag tool errors with a red "Error" marker above the output, so a failed command
        // stands out from a successful one.
        if (output.IsError) view.AddMarkupTo(slot, "[red bold]Error[/]");

        view.AddTo(slot, new Text(text, wrap: true));

        // tool results are text blocks, but may also carry inline image/file attachments to
        // the model: show those as a dim note.
        AddAttachmentNote(view, output.Content, slot);
    }

    /// <summary>
    /// For example two images and one file give "(2 images, 1 file attachment sent to the model)".
    /// The note goes into the group when one is given, otherwise into the main view.
    /// </summary>
    private static void AddAttachmentNote(ReplView view, IReadOnlyList<ContentBlock> content, Container? group)
    {
        int images = content.OfType<ContentBlock.Image>().Count();
        int files = content.OfType<ContentBlock.File>().Count();
        if (images == 0 && files == 0) return;
        var parts = new List<string>();
        if (images > 0) parts.Add($"{images} image{(images == 1 ? "" : "s")}");
        if (files > 0) parts.Add($"{files} file attachment{(files == 1 ? "" : "s")}");
        var note = "[dim]   (" + string.Join(", ", parts) + " sent to the model)[/]";
        if (group is not null) view.AddMarkupTo(group, note);
        else view.AddMarkup(note);
    }

    // Snapshot an edit/write target's file from before it was changed, for the diff line numbers.
    private static string? SnapshotToolFile(string name, string argsJson)
    {
        if (name != "edit" && name != "write") return null;
        try
        {
            using var d = JsonDocument.Parse(argsJson);
            var path = d.RootElement.TryGetProperty("path", out var p) ? p.GetString() : null;
            // Any parse or IO failure yields null, which RenderWriteDiff treats as an empty
            // earlier file.
            if (path != null && File.Exists(path)) return File.ReadAllText(path);
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Draws one diff per entry in edits. Each diff's start line is where newText occurs in the
    /// file as read now, after the edit was applied. An entry missing oldText or newText throws,
    /// which ends rendering silently through the outer catch.
    /// </summary>
    private void RenderEditDiff(string name, string argsJson, ReplView view, string? preContent, Container body)
    {
        if (name == "write") { RenderWriteDiff(argsJson, view, preContent, body); return; }
        if (name != "edit") return;
        try
        {
            using var doc = JsonDocument.Parse(argsJson);
            var root = doc.RootElement;
            var path = root.TryGetProperty("path", out var p) ? p.GetString() : null;
            if (!root.TryGetProperty("edits", out var edits)) return;

            // Read the file to locate each newText's line number; if it can't be read, anchor at line 1.
            string? file = null;
            if (path is not null && File.Exists(path)) { try { file = File.ReadAllText(path); } catch { } }

            foreach (var edit in edits.EnumerateArray())
            {
                var oldText = edit.GetProperty("oldText").GetString();
                var newText = edit.GetProperty("newText").GetString();
                if (oldText is null || newText is null) continue;
                var start = StartLineOf(file!, newText);
                view.AddDiffTo(body, oldText, newText, path, start);
            }
        }
        catch { }
    }

    private void RenderWriteDiff(string argsJson, ReplView view, string? preContent, Container body)
    {
        try
        {
            using var doc = JsonDocument.Parse(argsJson);
            var root = doc.RootElement;
            var path = root.TryGetProperty("path", out var p) ? p.GetString() : null;

            string? post;
            if (path is not null && File.Exists(path))
            {
                try { post = File.ReadAllText(path); }
                catch { return; }
            }
            else if (root.TryGetProperty("content", out var c) && c.GetString() is { } content)
            {
                post = content;
            }
            else return;

            var pre = preContent ?? "";
            view.AddDiffTo(body, pre, post, path, 1);
        }
        catch { }
    }
    /// <summary>
    /// For script and compile calls with a string code argument, replaces the group's content with
    /// a panel showing the code above the output slot. Returns the panel, or null for other tools
    /// so callers draw their output plainly.
    /// </summary>
    private static Container? TryComposeScriptCall(string name, string argumentsJson, ReplView view, Container group, Container slot)
    {
        if (!TryGetScriptCode(name, argumentsJson, out var code)) return null;
        var content = CreateScriptContent(code, slot, name);
        group.Clear();
        view.AddTo(group, content);
        return content;
    }
    /// <summary>
    /// The slot is placed inside the panel after a one-row spacer, below the code block labelled
    /// with the tool name and a .cs suffix.
    /// </summary>
    internal static Container CreateScriptContent(string code, Container slot, string toolName = "script")
    {
        var content = new Container();
        content.Add(new CodeBlock(code, toolName + ".cs"));
        content.Add(new Spacer(1));
        content.Add(slot);
        return content;
    }
    private static void CompleteScriptCall(AgentEvent.ToolOutput output, ReplView view, Container panel, Container slot)
    {
        // Successful results get a "Result" heading; errors rely on RenderToolOutput's red marker.
        if (!output.IsError) view.AddMarkupTo(slot, "[dim]Result[/]");
        RenderToolOutput(output, view, slot);
        panel.Invalidate();
    }

    /// <summary>
    /// Succeeds only for script or compile with a JSON object whose code property is a string.
    /// Malformed JSON or any other shape returns false and leaves code empty.
    /// </summary>
    internal static bool TryGetScriptCode(string name, string argumentsJson, out string code)
    {
        code = "";
        if (name is not ("script" or "compile")) return false;
        try
        {
            using var document = JsonDocument.Parse(argumentsJson);
            if (document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty("code", out var value) &&
                value.ValueKind == JsonValueKind.String)
            {
                code = value.GetString()!;
                return true;
            }
        }
        catch (JsonException) { }
        return false;
    }

    /// <summary>
    /// Subtitle text: "C#" for script tools, the command or path string for shell and file tools,
    /// and the raw JSON otherwise. The raw JSON is also the fallback on parse failure or a missing
    /// field. For example bash with {"command":"ls"} gives "ls".
    /// </summary>
    private static string FormatToolArgs(string toolName, string argsJson)
    {
        if (toolName is "script" or "compile") return "C#";
        try
        {
            using var doc = JsonDocument.Parse(argsJson);
            var root = doc.RootElement;
            // Pick the first important-looking string field per tool.
            string? key = toolName switch
            {
                "bash" or "powershell" => "command",
                "read" or "write" or "edit" => "path",
                _ => null,
            };
            if (key != null && root.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String)
                return v.GetString() ?? argsJson;
        }
        catch { }
        return argsJson;
    }

    /// <summary>Show the permission choices for a tool call.</summary>
    internal static Picker<ToolApproval> CreatePermissionPicker(ToolPermissionRequest request, int terminalRows) =>
        new(request.Title, new[] { ToolApproval.Deny, ToolApproval.Once, ToolApproval.Session, ToolApproval.Always }
            .Select(choice => new PickerItem<ToolApproval>(choice, choice.ToString(),
                (value, _) => value switch
                {
                    ToolApproval.Deny => "Deny",
                    ToolApproval.Once => "Allow once",
                    ToolApproval.Session => "Allow in this session",
                    ToolApproval.Always => "Always allow",
                    _ => throw new ArgumentOutOfRangeException(nameof(value)),
                }))){ TerminalRows = terminalRows, CountLabel = "choices", Subtitle = request.Subtitle };

    /// <summary>
    /// Walks the InnerException chain. At an AggregateException it searches every inner exception
    /// recursively and returns the first match, or null, without going further down the aggregate's
    /// own InnerException.
    /// </summary>
    internal static SignInRequiredException? FindSignInRequired(Exception? error)
    {
        var current = error;
        while (current is not null)
        {
            if (current is SignInRequiredException required) return required;
            if (current is AggregateException aggregate)
                return aggregate.InnerExceptions.Select(FindSignInRequired).FirstOrDefault(found => found is not null);
            current = current.InnerException;
        }
        return null;
    }

    /// <summary>
    /// True only when the failed turn added exactly one message and left every earlier message
    /// equal under default equality. For example 5 messages before and 6 after with the first 5
    /// equal gives true, while 7 after gives false.
    /// </summary>
    internal static bool CanRetryAfterSignIn(
        IReadOnlyList<Message> history, IReadOnlyList<Message> historyBeforePrompt) =>
        history.Count == historyBeforePrompt.Count + 1 &&
        history.Take(historyBeforePrompt.Count).SequenceEqual(historyBeforePrompt);

    // Ask inside the view, then hand the terminal to the provider's sign-in flow.
    private bool OfferSignIn(ReplView view, string providerName, ISignInModelProvider provider,
        CancellationToken ct)
    {
        // Declining or dismissing the prompt returns false before the terminal is handed over.
        if (!AskSignIn(view, providerName, ct)) return false;
        using var signInCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // RunWithTerminalAsync turns TreatControlCAsInput off, so Ctrl+C raises CancelKeyPress;
        // this handler then cancels the sign-in instead of letting the process end.
        ConsoleCancelEventHandler cancel = (_, e) => { e.Cancel = true; signInCts.Cancel(); };
        Console.CancelKeyPress += cancel;
        try
        {
            // Blocks the main thread until sign-in finishes, with the TUI paused and the console
            // given to the provider's prompts.
            RunWithTerminalAsync(view, async token =>
            {
                Console.WriteLine();
                TerminalMarkup.WriteLine("[cyan]Signing in to " + TerminalMarkup.Escape(providerName) + "[/] [dim](Ctrl+C to cancel)[/]");
                await provider.SignInAsync(notice => TerminalMarkup.WriteLine(TerminalMarkup.Escape(notice.ToString())), token)
                    .ConfigureAwait(false);
            }, signInCts.Token).GetAwaiter().GetResult();
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            view.AddMarkup("[dim]Sign-in cancelled.[/]");
            return false;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Error($"Sign-in to {providerName} failed: {ex.Message}");
            Log.Debug(ex);
            view.AddMarkup("[red]Sign-in failed:[/] " + TerminalMarkup.Escape(ex.Message));
            return false;
        }
        finally
        {
            // Removed in every case, so later Ctrl+C presses no longer cancel a finished sign-in.
            Console.CancelKeyPress -= cancel;
        }
        // The confirmation names the signed-in user when the provider reports one.
        var user = provider.SignedInUser;
        view.AddMarkup(string.IsNullOrWhiteSpace(user)
            ? "[green]Signed in to " + TerminalMarkup.Escape(providerName) + ".[/]"
            : $"[green]Signed in to {TerminalMarkup.Escape(providerName)} as {TerminalMarkup.Escape(user)}.[/]");
        return true;
    }

    /// <summary>
    /// Blocks the calling thread until the picker answers. RunContinuationsAsynchronously keeps
    /// continuations off the thread that completes the source. Escape and token cancellation both
    /// count as declining, and the finally closes the picker in either case.
    /// </summary>
    private bool AskSignIn(ReplView view, string providerName, CancellationToken ct)
    {
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var picker = CreateSignInPicker(providerName, view.Height);
        picker.Selected += signIn => { view.CloseModal(picker); completion.TrySetResult(signIn); };
        picker.Cancelled += () => { view.CloseModal(picker); completion.TrySetResult(false); };
        view.ShowModal(picker, requestAttention: true);
        using var registration = ct.Register(() => completion.TrySetCanceled(ct));
        try { return completion.Task.GetAwaiter().GetResult(); }
        catch (OperationCanceledException) { return false; }
        finally { view.CloseModal(picker); }
    }

    /// <summary>
    /// Two choices: true signs in now, false declines.
    /// </summary>
    internal static Picker<bool> CreateSignInPicker(string providerName, int terminalRows) =>
        new(providerName + " needs you to sign in", new[] { true, false }
            .Select(signIn => new PickerItem<bool>(signIn, signIn ? "sign in" : "not now",
                (value, _) => value ? "Sign in now" : "Not now")))
        { TerminalRows = terminalRows, CountLabel = "choices" };
}
