namespace OpenTap.Ai.Cli.Tui;

/// <summary>The differential renderer. Holds the ANSI screen in the terminal's
/// alternate buffer and repaints only changed lines, every frame wrapped in a synchronized update.</summary>
public class Tui : Container
{
    /// <summary>APC sequence a focusable component emits at its cursor; the renderer extracts it and
    /// parks the hardware cursor there.</summary>
    public const string CursorMarker = "\x1b_otai:c\x07";

    // Synchronized output (DEC private mode 2026): frame writes are atomic, so a frame the terminal
    // stalled mid-write can never reveal a blank gap before its lines redraw.
    private const string BeginSync = "\x1b[?2026h";
    private const string EndSync = "\x1b[?2026l";
    private const string ShowCursorSeq = "\x1b[?25h";
    private const string HideCursorSeq = "\x1b[?25l";
    // Full terminal screen + mouse mode on entry; every exit path releases the mouse and restores the
    // terminal state. `\x1b[0m` before `\x1b[?1049l` clears the alt buffer's fill attribute for TUIs.
    private const string EnterScreen = "\x1b[?1049h\x1b[>1u\x1b[?1002h\x1b[?1006h";
    /// <summary>
    /// Each mode set in EnterScreen has a matching reset here, and the alternate buffer is left
    /// last.
    /// </summary>
    private const string ExitScreen = "\x1b[?1002l\x1b[?1000l\x1b[?1006l\x1b[0m\x1b[<u\x1b[?1049l";

    private readonly ITerminal _terminal;
    // Selections are written by input and rendering; writes are serialised by `_lock`.
    private volatile ScreenSelection? _selection;
    private readonly object _lock = new object();
    /// <summary>
    /// Rows last written to the terminal, including any selection overlay; compared against to find
    /// changed rows.
    /// </summary>
    private string[] _previousLines = Array.Empty<string>();
    /// <summary>
    /// _renderedLines is raw root output with the cursor marker removed; _screenLines is the
    /// width-guarded version reused when a row is unchanged.
    /// </summary>
    private string[] _screenLines = Array.Empty<string>(), _renderedLines = Array.Empty<string>();
    private int _previousWidth, _previousHeight;
    private bool _screenEntered, _stopped, _paused;
    private bool _showHardwareCursor;
    private IComponent? _focused;
    private bool _renderScheduled;
    private Timer? _coalesceTimer;
    /// <summary>
    /// Separate from _lock, so RequestRender never waits on a render in progress.
    /// </summary>
    private readonly Lock _renderGate = new();

    /// <summary>Receives input first; return true to consume it (used by the overlay stack).</summary>
    public Func<string, bool>? InputFilter { get; set; }

    internal Action<string> CopySelection { get; set; }

    private static readonly TimeSpan MinRenderInterval = TimeSpan.FromMilliseconds(16);

    public Tui(ITerminal terminal)
    {
        _terminal = terminal;
        CopySelection = text =>
        {
            WriteClipboard(TerminalClipboard.Sequence(text));
        };
        _terminal.Resized += OnResized;
    }

    internal void WriteClipboard(string sequence)
    {
        // Sequences are dropped while stopped or paused, so nothing is written into the primary
        // screen.
        lock (_lock)
            if (!_stopped && !_paused) _terminal.Write(sequence);
    }

    /// <summary>The terminal to draw into.</summary>
    public ITerminal Terminal => _terminal;

    /// <summary>Number of full-screen redraws since start (widths or heights changed).</summary>
    public int FullRedraws { get; private set; }

    /// <summary>Shows the hardware text cursor at the focused component's cursor position.</summary>
    public bool ShowHardwareCursor
    {
        get => _showHardwareCursor;
        set
        {
            if (_showHardwareCursor == value)
                return;
            _showHardwareCursor = value;
            RequestRender();
        }
    }

    /// <summary>Focuses a component, updating <see cref="IFocusable.Focused"/> on both sides.</summary>
    public void SetFocus(IComponent? component)
    {
        lock (_lock)
            _selection = null;
        if (_focused is IFocusable previous)
            previous.Focused = false;
        _focused = component;
        if (component is IFocusable next)
            next.Focused = true;
        RequestRender();
    }

    /// <summary>Routes raw terminal input to the filter, then the focused component, then re-renders.</summary>
    public void HandleInput(string data)
    {
        // Selection runs first and may rewrite data through the ref, so a plain click reaches the
        // filter as a synthetic press.
        if (HandleSelection(ref data))
        {
            RequestRender();
            return;
        }
        if (InputFilter?.Invoke(data) == true)
        {
            RequestRender();
            return;
        }
        if (_focused is IInputHandler handler)
        {
            handler.HandleInput(data);
            RequestRender();
        }
    }

    private bool HandleSelection(ref string data)
    {
        // Only SGR mouse reports, or any input while a selection exists, need the lock.
        if (_selection is null && !data.StartsWith("\x1b[<", StringComparison.Ordinal))
            return false;
        string? copied = null;
        bool handled = false;
        lock (_lock)
        {
            // Mouse input is swallowed while stopped or paused.
            if (_stopped || _paused) return true;
            if (MouseReport.TryParse(data, out var mouse))
            {
                // A left press snapshots the current screen; coordinates are 0-based and clamped
                // to it.
                if (mouse.Button == 0 && !mouse.Released)
                {
                    if (_screenLines.Length > 0)
                        _selection = new ScreenSelection(_screenLines.ToArray(), Math.Max(1, _previousWidth),
                            Math.Clamp(mouse.Column, 0, Math.Max(0, _previousWidth - 1)), Math.Clamp(mouse.Row, 0, _screenLines.Length - 1));
                    handled = true;
                }
                else if ((mouse.Button == 32 && !mouse.Released) || (mouse.Button == 0 && mouse.Released))
                {
                    handled = true;
                    // Motion or release with no pressed selection is still consumed.
                    if (_selection is not { Pressed: true } sel) return true;
                    sel.Move(mouse.Column, mouse.Row);
                    if (mouse.Released)
                    {
                        sel.Pressed = false;
                        if (sel.Dragged) copied = sel.Text();
                        else
                        {
                            _selection = null;
                            // A click without a drag is replayed as a 1-based press report and
                            // left unhandled, so it reaches the UI. The release is not forwarded.
                            data = $"\x1b[<0;{mouse.Column + 1};{mouse.Row + 1}M";
                            handled = false;
                        }
                    }
                }
                else _selection = null;
            }
            else if (_selection is { } active)
            {
                var key = SelectionKey(data);
                // With a dragged selection, Ctrl+C copies and Escape dismisses, and both are
                // consumed. Any other key clears the selection and passes through.
                if (active.Dragged && key != SelectionKeyKind.Other)
                {
                    if (key == SelectionKeyKind.Copy) copied = active.Text();
                    handled = true;
                }
                _selection = null;
            }
        }
        // The callback runs after the lock is released.
        if (!string.IsNullOrEmpty(copied))
            CopySelection(copied);
        return handled;
    }

    private static SelectionKeyKind SelectionKey(string data)
    {
        var token = AnsiInput.Read(data, 0, out int next);
        // Only a single complete key token counts; several keys or pasted text are Other.
        if (next != data.Length)
            return SelectionKeyKind.Other;
        if (token is { Key: AnsiInput.Key.Control, Character: 'c', Alt: false, Shift: false })
            return SelectionKeyKind.Copy;
        return token is { Key: AnsiInput.Key.Escape, Ctrl: false, Alt: false, Shift: false }
            ? SelectionKeyKind.Dismiss : SelectionKeyKind.Other;
    }

    private enum SelectionKeyKind { Other, Copy, Dismiss }

    private void OnResized()
    {
        lock (_lock)
            _selection = null;
        RequestRender();
    }

    /// <summary>Schedules a coalesced render on the thread pool. Callers may hold
    /// other locks - nothing here blocks on them.</summary>
    public void RequestRender()
    {
        using var gate = _renderGate.EnterScope();
        if (_renderScheduled) return;
        // Requests are coalesced to at most one frame per MinRenderInterval. Example: 5 ms after
        // the last frame, the timer waits 11 ms. The initial MinValue makes the first request
        // render at once.
        var elapsed = DateTime.UtcNow - _lastRenderAt;
        if (elapsed >= MinRenderInterval)
        {
            _renderScheduled = true;
            ThreadPool.QueueUserWorkItem(_ => RunScheduledRender());
        }
        else
        {
            _renderScheduled = true;
            var delay = MinRenderInterval - elapsed;
            // This is only reached when no render is pending, so any earlier timer has already
            // fired.
            _coalesceTimer?.Dispose();
            _coalesceTimer = new Timer(_ => RunScheduledRender(), null, delay,
                Timeout.InfiniteTimeSpan);
        }
    }

    DateTime _lastRenderAt = DateTime.MinValue;

    private void RunScheduledRender()
    {
        using (_renderGate.EnterScope())
        {
            // The flag is cleared before rendering, so a request made during Render schedules
            // another frame instead of being lost.
            _renderScheduled = false;
            _lastRenderAt = DateTime.UtcNow;
        }
        Render();
    }

    /// <summary>Renders synchronously.</summary>
    public void Render()
    {
        lock (_lock)
        {
            if (_stopped || _paused)
                return;
            DoRender();
        }
    }

    internal void RefreshTheme()
    {
        lock (_lock)
        {
            Invalidate();
            RequestRender();
        }
    }

    /// <summary>Forces a full repaint of the current state.</summary>
    public void Reset()
    {
        lock (_lock)
        {
            _previousLines = Array.Empty<string>();
            _screenLines = Array.Empty<string>();
            _renderedLines = Array.Empty<string>();
            _selection = null;
            // A zero width forces a full clear next frame without counting it in FullRedraws.
            _previousWidth = 0;
            _previousHeight = 0;
            Invalidate();
            RequestRender();
        }
    }

    // Lets a sub-app run commands in a normal terminal and return to the alt-screen UI.
    internal void Pause()
    {
        lock (_lock)
        {
            _paused = true;
            LeaveScreen();
            _terminal.Write(ShowCursorSeq);
        }
    }

    internal void Resume()
    {
        lock (_lock)
        {
            // Unpaused first, so the render that Reset requests is not skipped.
            _paused = false;
            Reset();   // re-enters the alt screen and repaints from scratch
        }
    }

    /// <summary>Leaves the alternate screen (restoring the primary buffer) and shows the cursor.</summary>
    public void Stop()
    {
        lock (_lock)
        {
            if (_stopped) return;
            _stopped = true;
            _terminal.Resized -= OnResized;
            _coalesceTimer?.Dispose();
            LeaveScreen();
            _terminal.Write(ShowCursorSeq);
        }
    }

    /// <summary>
    /// A no-op when the screen was never entered, so ExitScreen is written once per entry.
    /// </summary>
    private void LeaveScreen()
    {
        if (!_screenEntered) return;
        _terminal.Write(ExitScreen);
        _screenEntered = false;
        _selection = null;
        _screenLines = [];
        _renderedLines = [];
    }

    private void DoRender()
    {
        // Clamped to at least 1, so arrays and Math.Clamp ranges are never empty.
        int width = Math.Max(1, _terminal.Columns);
        int height = Math.Max(1, _terminal.Rows);
        bool sizeChanged = !_screenEntered || _previousWidth != width || _previousHeight != height;

        var buffer = new System.Text.StringBuilder(BeginSync);
        if (!_screenEntered)
        {
            buffer.Append(EnterScreen);
            _screenEntered = true;
        }
        if (sizeChanged)
        {
            buffer.Append("\x1b[2J\x1b[H");
            if (_previousWidth != 0) FullRedraws++;
        }

        if (_previousWidth != width || _previousHeight != height)
            _selection = null;
        // While selecting, the frozen snapshot is redrawn, so the text under the selection does
        // not shift.
        var source = _selection?.Lines ?? this.Render(width);
        // The viewport is always exactly one terminal screen. Anything the root returns below
        // it IS overflow and is dropped.
        var lines = new string[height];

        for (int i = 0; i < height; i++)
            lines[i] = i < source.Length ? source[i] : "";

        // Extract the cursor position (hardware cursor parking), then guard overflow.
        var cursorPosition = ExtractCursorPosition(lines);
        var candidateScreen = new string[height];
        for (int i = 0; i < height; i++)
        {
            // The selection overlay changes the value between frames, so remember
            // the overlay that we wrote instead of the raw content when content is unchanged.
            candidateScreen[i] = !sizeChanged && i < _renderedLines.Length && i < _screenLines.Length && lines[i] == _renderedLines[i]
                ? _screenLines[i] : GuardLineWidth(lines[i], width);
        }
        _renderedLines = lines;
        _screenLines = candidateScreen;
        // The overlay is applied only to the written lines; _screenLines stays overlay-free for
        // the next snapshot.
        lines = _selection?.Render() ?? _screenLines;

        buffer.Append(HideCursorSeq);
        for (int i = 0; i < height; i++)
        {
            // Only changed rows are rewritten. Each is cleared with reset attributes and reset
            // again after, so no style leaks between rows.
            if (sizeChanged || i >= _previousLines.Length || lines[i] != _previousLines[i])
            {
                // Absolute addressing per row: nothing depends on the cursor's wrap-pending state.
                buffer.Append($"\x1b[{i + 1};1H\x1b[0m\x1b[2K");
                buffer.Append(lines[i]);
                buffer.Append("\x1b[0m");
            }
        }

        if (cursorPosition is (int row, int column))
        {
            // A marker at the end of a full-width row gives column == width, so the 1-based column
            // is capped at width.
            buffer.Append($"\x1b[{row + 1};{Math.Min(width, column + 1)}H");
            if (_showHardwareCursor)
                buffer.Append(ShowCursorSeq);
        }

        buffer.Append(EndSync);
        _terminal.Write(buffer.ToString());

        // Storing the overlay lines means clearing a selection repaints the rows it highlighted.
        _previousLines = lines;
        _previousWidth = width;
        _previousHeight = height;
    }

    /// <summary>Last-chance overflow guard: any line wider than the terminal corrupts the
    /// differential renderer, so clamp it (strict, reset-styled).</summary>
    private static string GuardLineWidth(string line, int width)
    {
        if (TextMeasure.VisibleWidth(line) <= width)
            return line;
        // Strict mode drops a straddling wide character, so the line may end one column short.
        return TextMeasure.TruncateToWidth(line, width, true, true);
    }

    private static (int Row, int Column)? ExtractCursorPosition(string[] lines)
    {
        // Bottom-up: the lowest marker wins.
        for (int i = lines.Length - 1; i >= 0; i--)
        {
            int index = lines[i].IndexOf(CursorMarker, StringComparison.Ordinal);
            if (index != -1)
            {
                // The marker itself is removed, so the column counts only visible text before it.
                int width = TextMeasure.VisibleWidth(lines[i].Substring(0, index));
                lines[i] = lines[i].Substring(0, index) + lines[i].Substring(index + CursorMarker.Length);
                return (i, width);
            }
        }

        return null;
    }
}
