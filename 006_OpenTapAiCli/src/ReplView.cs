using System.Diagnostics;
using OpenTap.Ai.Cli.Tui;
using OpenTap.Ai.Cli.Tui.Components;
using OpenTap.Ai.Models;

namespace OpenTap.Ai.Cli;

/// <summary>
/// The full-screen chat REPL built on the <see cref="Tui"/> engine.
/// <para>
/// The transcript is a mounted <see cref="ConversationViewport"/>, layered
/// over a pinned <see cref="InputArea"/> — editor (with attached
/// <see cref="PendingMessages"/>) over a one-line status footer. Modals
/// mount into the viewport.
/// </para>
/// </summary>
public sealed class ReplView : IDisposable
{
    private readonly ITerminal _terminal;
    private readonly Func<bool> _bellEnabled;
    private readonly Tui.Tui _tui;
    private readonly ConversationViewport _viewport;
    private IComponent? _modal;
    private readonly Container _history = new();
    private readonly Editor _editor = new();
    private readonly Spinner _turnSpinner;
    private readonly SessionTerminalTitle _terminalTitle;

    /// <summary>
    /// Follow-up messages currently shown in the pending-messages strip above
    /// the editor. Supplied by the session.
    /// </summary>
    internal Func<IReadOnlyList<string>> PendingMessages { get; set; } = () => Array.Empty<string>();
    private readonly StatusBar _statusBar;
    private readonly string? _workingDirectory;

    public ReplView(ModelInfo model, string workingDirectory)
        : this(model, workingDirectory, new ProcessTerminal(),
            () => ComponentSettings<CliSettings>.Current.BellOnTurnComplete)
    {
    }

    internal ReplView(ModelInfo model, string workingDirectory, ITerminal terminal, Func<bool> bellEnabled)
    {
        _terminal = terminal;
        _bellEnabled = bellEnabled;
        _workingDirectory = workingDirectory;
        _tui = new Tui.Tui(_terminal);
        // Clipboard copy is wired only for a real process terminal, so substituted terminals never
        // touch the system clipboard.
        if (terminal is ProcessTerminal)
        {
            _tui.CopySelection = text => TerminalClipboard.Copy(text, _tui.WriteClipboard);
        }

        // The spinner asks for a repaint on each frame and does not write itself. Its glyph is
        // drawn by the status bar through FrameChanged.
        _turnSpinner = new Spinner(_tui.RequestRender, "", null, 100, "\x1b[36m");
        _statusBar = new StatusBar(
            model?.DisplayName ?? "No model",
            model?.ContextWindow ?? 0,
            workingDirectory,
            GetGitBranch(workingDirectory),
            model == null ? null : NonDefaultReasoningEffort(model));
        _terminalTitle = new SessionTerminalTitle(_terminal.Write);

        // Stream the Spinner's braille glyph into the engine-rendered status
        // line.
        _turnSpinner.FrameChanged += frame =>
        {
            _statusBar.SpinnerFrame = frame;
        };

        _editor.Prompt = "\x1b[33;1m> \x1b[0m";
        _editor.Submitted += submit => Submitted?.Invoke(submit);
        _editor.Changed += () => _tui.RequestRender();

        var input = new Container();
        input.Add(new PendingMessages(() => PendingMessages(), _editor.Keymap));
        input.Add(new InputArea(_editor, _statusBar));
        // Height is passed as a delegate so the viewport always sees the current terminal rows
        // after a resize.
        _viewport = new ConversationViewport(_history, input, () => Height);
        _tui.Add(_viewport);
        // The input filter runs before the focused component, so viewport navigation keys work
        // even while the editor has focus.
        _tui.InputFilter = HandleViewportInput;
        _tui.SetFocus(_editor);
        _tui.ShowHardwareCursor = true;
    }

    /// <summary>Raised when the user submits input from the editor.</summary>
    public event Action<EditorSubmit>? Submitted;

    /// <summary>Transcript container; entries persist for the whole session.</summary>
    internal Container History => _history;

    /// <summary>The input editor, for prefilling or enabling afk messages.</summary>
    public Editor Editor => _editor;

    /// <summary>The host Tui; attach overlays here.</summary>
    public Tui.Tui Tui => _tui;

    /// <summary>The live terminal, used to suspend raw mode while delegating the terminal.</summary>
    public ITerminal Terminal => _terminal;

    /// <summary>Viewport height in rows (the full terminal height).</summary>
    public int Height => Math.Max(1, _terminal.Rows);

    /// <summary>The editor's placeholder ghost text; empty when none.</summary>
    public string Placeholder
    {
        get => _editor.Placeholder ?? "";
        set => _editor.Placeholder = value;
    }

    /// <summary>Updates terminal title and restores the shell-owned title on exit.</summary>
    internal void UpdateSessionTitle(string title, SessionActivity activity)
        => _terminalTitle.Update(title, activity);

    /// <summary>Request a repaint of the viewport.</summary>
    public void RequestRender() => _tui.RequestRender();

    /// <summary>Force the next render to repaint the whole viewport from scratch.</summary>
    public void Refresh() => _tui.Reset();

    public void Render() => _tui.Render();

    /// <summary>
    /// Mark the start of a turn: refreshes the git branch and starts the turn spinner.
    /// </summary>
    public void BeginTurn()
    {
        RefreshGitBranch();
        _turnSpinner.Start();
        _tui.RequestRender();
    }

    /// <summary>Clear the turn indicator once the model's turn has completed.</summary>
    public void EndTurn()
    {
        _turnSpinner.Stop();
        // Clearing the frame removes the last spinner glyph, which would otherwise stay frozen in
        // the footer.
        _statusBar.SpinnerFrame = null;
        _tui.RequestRender();
    }

    public void Bell() => _terminal.Write("\a");

    /// <summary>Ring the bell when a waiting surface appears, honoring the user setting.</summary>
    public void NotifyAttention()
    {
        if (_bellEnabled())
            Bell();
    }

    public void UpdateTokens(int input, int output, int cacheRead, int cacheCreate)
        => _statusBar.UpdateTokens(input, output, cacheRead, cacheCreate);

    /// <summary>Feeds the session's accumulated cost to the footer widget.</summary>
    public void UpdateCost(SessionCost cost) => _statusBar.UpdateCost(cost);

    /// <summary>Refreshes the footer's model token (e.g. after a mid-session reasoning-effort change).</summary>
    public void UpdateModel(ModelInfo model) =>
        _statusBar.UpdateModel(model.DisplayName, model.ContextWindow, NonDefaultReasoningEffort(model));

    /// <summary>
    /// The effort suffix shows only when it is not the model's own default,
    /// because a default value would be redundant noise there.
    /// </summary>
    internal static string? NonDefaultReasoningEffort(ModelInfo model) =>
        model.ReasoningEffort != null
        && !string.Equals(model.ReasoningEffort, model.Definition.DefaultReasoningEffort, StringComparison.OrdinalIgnoreCase)
            ? model.ReasoningEffort
            : null;

    /// <summary>
    /// Re-reads the git branch right before each turn so the footer widget picks
    /// up branch switches made since startup.
    /// </summary>
    internal void RefreshGitBranch()
    {
        _statusBar.UpdateGitBranch(GetGitBranch(_workingDirectory));
        _tui.RequestRender();
    }

    /// <summary>Mounts a visual overlay over the transcript until it is closed.</summary>
    public void ShowModal(IComponent component, bool requestAttention = false)
    {
        _viewport.Modal = component;
        _modal = component;
        _tui.SetFocus(component);
        _tui.RequestRender();
        if (requestAttention)
            NotifyAttention();
    }

    /// <summary>Dismisses a previously shown modal. No-op when it is not mounted.</summary>
    public void CloseModal(IComponent component)
    {
        // A stale close from a modal that was already replaced is ignored. This keeps it from
        // unmounting the newer modal or stealing its focus.
        if (!ReferenceEquals(_modal, component))
            return;
        _viewport.Modal = null;
        _modal = null;
        _tui.SetFocus(_editor);
        _tui.RequestRender();
    }

    /// <summary>Appends a component to the persistent transcript.</summary>
    public void AddHistory(IComponent component)
    {
        _history.Add(component);
        _tui.RequestRender();
    }

    /// <summary>Starts a transcript unit that persists and grows in place.</summary>
    public Container AddGroup()
    {
        var group = new Container();
        AddHistory(group);
        return group;
    }

    /// <summary>Appends an expandable tool-call transcript unit.</summary>
    public ToolCallGroup AddToolGroup(string title, string toolName)
    {
        var group = new ToolCallGroup(title, toolName);
        AddHistory(group);
        return group;
    }

    public void AddUserMessage(string text, int imageCount = 0)
    {
        var panel = UserMessagePanel.Create();
        if (!string.IsNullOrEmpty(text))
            panel.Add(UserMessagePanel.Content(text));
        if (imageCount > 0)
            panel.Add(UserMessagePanel.Content($"({imageCount} image{(imageCount == 1 ? "" : "s")} attached)"));
        AddHistory(panel);
    }

    /// <summary>Appends word-wrapped text to the transcript.</summary>
    public void AddText(string content) => AddHistory(new Tui.Components.Text(content));

    /// <summary>Appends a dim text row; callers refine it by setting Content before the next render.</summary>
    public Tui.Components.Text AddDim(string content = "")
    {
        var text = new Tui.Components.Text(content) { Dim = true };
        AddHistory(text);
        return text;
    }

    /// <summary>A blank row.</summary>
    public void AddBlank() => AddHistory(new Spacer());

    /// <summary>Appends pre-rendered lines to the transcript.</summary>
    public void AddLines(IEnumerable<string> lines) => AddHistory(new StaticLines(lines));

    /// <summary>Adds a component inside a group without forcing the full layout to jump to the end.</summary>
    public void AddTo(Container group, IComponent component)
    {
        group.Add(component);
        _tui.RequestRender();
    }

    /// <summary>Appends a markdown-rendered block and returns it so a live stream can re-set its source.</summary>
    public Markdown AddMarkdown(string markdown = "")
    {
        var md = new Markdown(markdown);
        AddHistory(md);
        return md;
    }

    public void ClearHistory()
    {
        _history.Clear();
        // The viewport's scroll state is reset along with the history, so it does not point past
        // the end of an empty transcript.
        _viewport.Reset();
        _tui.RequestRender();
    }

    /// <summary>
    /// Renders <c>[red]…[/]</c> markup to width-wrapped lines without writing
    /// to the terminal.
    /// </summary>
    public string[] CaptureMarkup(string markup)
        => TerminalMarkup.RenderLines(markup, Width);

    /// <summary>Appends <c>[red]…[/]</c> markup as a transcript lines component.</summary>
    public void AddMarkup(string markup)
        => AddText(TerminalMarkup.ToAnsi(markup));

    /// <summary>Appends <c>[red]…[/]</c> markup inside a visual group.</summary>
    public void AddMarkupTo(Container group, string markup)
        => AddTo(group, new Tui.Components.Text(TerminalMarkup.ToAnsi(markup)));

    /// <summary>Framed change panel: a title/tallies header and a flat diff body inside a thin-line sub-box.</summary>
    public void AddDiff(string oldText, string newText, string title, string? filePath = null, int startLine = 1,
        string? subtitle = null)
    {
        var panel = new FlatPanel { Title = title, Subtitle = subtitle, Variant = FlatPanelVariant.PanelCode };
        panel.Add(new DiffComponent(oldText, newText, filePath, contextLines: 3, startLine: startLine));
        AddHistory(panel);
    }

    public void AddDiffTo(Container body, string oldText, string newText, string? filePath = null, int startLine = 1)
        => AddTo(body, new DiffComponent(oldText, newText, filePath, contextLines: 3, startLine: startLine));

    public int Width => Math.Max(1, _terminal.Columns);

    /// <summary>
    /// Mouse routing: the wheel scrolls the transcript whenever no modal is
    /// mounted — regardless of where the pointer is — and does NOT deliver
    /// wheel codes to an open modal's filter. Left clicks select; every other
    /// mouse report is consumed so modals do not receive stray motion reports.
    /// </summary>
    private bool HandleViewportInput(string data)
    {
        // Every SGR mouse report is consumed here, even one that fails to parse. Only press
        // reports ending in 'M' act; releases ending in 'm' are swallowed.
        if (data.StartsWith("\x1b[<", StringComparison.Ordinal))
        {
            if (_modal == null && data.EndsWith('M') && MouseReport.TryParse(data, out var report))
            {
                // The wheel moves three rows per notch. Button 0 acts only on press, because
                // motion reports carry an extra bit and so never equal 0.
                if (report.Button == 64) // wheel up
                    _viewport.Scroll(-3);
                else if (report.Button == 65) // wheel down
                    _viewport.Scroll(+3);
                else if (report.Button == 0) // left (SGR code 0, motion bit clear)
                    _viewport.Click(report.Row);
            }
            return true;
        }
        // While a modal is open, keys go straight to it. Bracketed-paste data always goes to the
        // editor, so pasted text is never taken for key bindings.
        if (_modal != null || data.StartsWith("\x1b[200~", StringComparison.Ordinal))
            return false;
        // Editor configured navigation/commands mounted over the transcript.
        // Identify a single configured key; batches (paste lumps) fall
        // through to the editor unconsumed.
        var token = AnsiInput.Read(data, 0, out var consumed);
        // Only a single, complete key token is matched. If the input holds more than one token, it
        // is passed to the editor unchanged.
        if (consumed != data.Length)
            return false;
        // Named tokens from the parser win. The switch maps raw keys to the same ids the keymap
        // uses, e.g. Control with 'r' gives "ctrl+r".
        var id = token.KeyToken
                 ?? token.AltToken
                 ?? token.Key switch
                 {
                     AnsiInput.Key.PageUp => "pageup",
                     AnsiInput.Key.PageDown => "pagedown",
                     AnsiInput.Key.Control => "ctrl+" + token.Character,
                     AnsiInput.Key.Alt => Keymap.NormalizeAlt(token.Character),
                     AnsiInput.Key.Character => token.Character.ToString(),
                     AnsiInput.Key.Escape => "esc",
                     AnsiInput.Key.Enter => "enter",
                     AnsiInput.Key.Backspace => "backspace",
                     AnsiInput.Key.Up => "up",
                     AnsiInput.Key.Down => "down",
                     AnsiInput.Key.Left => "left",
                     AnsiInput.Key.Right => "right",
                     AnsiInput.Key.Home => "home",
                     AnsiInput.Key.End => "end",
                     _ => data == "\t" ? "tab" : null
                 };
        // Keys with no id or no binding fall through to the focused editor.
        if (id == null || !_editor.Keymap.TryResolve(id, out var action))
            return false;
        switch (action)
        {
            case KeyAction.OpenInEditor:
                // The render loop is paused and the raw input modes are suspended while an
                // external editor owns the terminal. The finally block always restores both, even
                // if the editor throws.
                _tui.Pause();
                try
                {
                    (_terminal as ProcessTerminal)?.SuspendInputModes();
                    _editor.HandleInput(data);
                }
                finally
                {
                    (_terminal as ProcessTerminal)?.RestoreInputModes();
                    _tui.Resume();
                }
                break;
            case KeyAction.ScrollPageUp:
                _viewport.Page(-1);
                break;
            case KeyAction.ScrollPageDown:
                _viewport.Page(+1);
                break;
            case KeyAction.FollowTranscript:
                _viewport.Follow();
                break;
            case KeyAction.PreviousTool:
                _viewport.SelectPanel(-1);
                break;
            case KeyAction.NextTool:
                _viewport.SelectPanel(+1);
                break;
            case KeyAction.ToggleTool:
                _viewport.ToggleSelected();
                break;
            // Bound actions this filter does not own are left for the editor to handle.
            default:
                return false;
        }
        return true;
    }

    /// <summary>Stops input handling and the spinners (used by tests).</summary>
    public void Stop()
    {
        // The title is stopped first so that the shell-owned title is restored before the terminal
        // loop shuts down.
        _terminalTitle.Stop();
        _turnSpinner.Stop();
        _tui.Stop();
    }

    public void Dispose()
    {
        Stop();
        _turnSpinner.Dispose();
        (_terminal as IDisposable)?.Dispose();
    }

    /// <summary>
    /// Reads the current git branch from HEAD in the working directory.
    /// Returns null when not in a git repo or on any failure.
    /// </summary>
    private static string? GetGitBranch(string? workingDirectory)
    {
        try
        {
            var psi = new ProcessStartInfo("git", "rev-parse --abbrev-ref HEAD")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = workingDirectory ?? Environment.CurrentDirectory,
            };
            // The branch is read by running git. A missing git, a non-zero exit or empty output
            // all hide the branch rather than fail.
            using var proc = Process.Start(psi);
            if (proc == null) return null;
            // Stdout is read to the end before WaitForExit so a full pipe cannot deadlock the
            // child. Stderr is redirected but never read.
            var output = proc.StandardOutput.ReadToEnd().Trim();
            proc.WaitForExit();
            // On a detached HEAD, this command prints "HEAD", which is shown as is.
            return proc.ExitCode == 0 && output.Length > 0 ? output : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Editor with the footer pinned directly underneath.</summary>
    private sealed class InputArea : IComponent
    {
        private readonly Editor _editor;
        private readonly IComponent _statusBar;

        public InputArea(Editor editor, IComponent statusBar)
        {
            _editor = editor;
            _statusBar = statusBar;
        }

        /// <summary>
        /// The editor draws the footer itself, so the status bar stays directly under the editor at
        /// any editor height.
        /// </summary>
        public string[] Render(int width)
            => _editor.RenderWithFooter(width, _statusBar, FlatPanelVariant.UserMessage);

        public void Invalidate()
        {
            _editor.Invalidate();
            _statusBar.Invalidate();
        }
    }
}
