/*
 * Keeps a multi-line terminal prompt: raw input strings are decoded into buffer edits, cursor
 * moves, history recall and submit events, and the buffer is rendered as wrapped rows with an
 * embedded cursor marker and an optional completion popup. One lock object guards all mutable
 * state; public entry points take it and private helpers assume it is already held. Edits end in
 * OnChanged, which bumps the completion revision, filters or clears matches, drops the render
 * cache and raises Changed. Completions arrive out of band: a caller takes GetCompletionSnapshot,
 * computes candidates, and passes them back to SetCompletions, which drops them if the revision
 * has moved on.
 */
using OpenTap.Ai.Cli.Completion;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace OpenTap.Ai.Cli.Tui.Components;

public class Editor : IComponent, IFocusable, IInputHandler
{
    /// <summary>
    /// Placed in rendered text where the cursor belongs; WrapInput and RenderCompletions find it
    /// with ordinal IndexOf to measure the visible width in front of the cursor.
    /// </summary>
    private const string CursorMarker = "\u001b_otai:c\u0007";
    /// <summary>
    /// Placed at the replacement start in a throwaway wrap of the completion text, so
    /// RenderCompletions can see which row and column the completed word begins on.
    /// </summary>
    private const string CompletionMarker = "\u001b_otai:completion-start\u0007";

    public Keymap Keymap { get; set; } = Keymap.CreateDefault();
    public string Prompt { get; set; } = "";
    public string? Placeholder { get; set; }
    public bool HidePlaceholderAfterInput { get; set; }
    private readonly object _sync = new();
    /// <summary>
    /// Edited text as characters; _pos is an insertion index that stays within 0..Count.
    /// </summary>
    private readonly List<char> _buffer = [];
    private int _pos;
    /// <summary>
    /// Column remembered across vertical moves, so passing through a short line and back restores
    /// the original column; horizontal moves and edits reset it to null.
    /// </summary>
    private int? _preferredColumn;
    /// <summary>
    /// Range of the last bracketed paste, drawn in reverse video; a start of -1 means no highlight,
    /// and the next input step clears it.
    /// </summary>
    private int _pasteStart = -1, _pasteLength;
    private readonly List<string> _history = [];
    /// <summary>
    /// Equal to _history.Count when not browsing history; _savedInput holds the draft that was in
    /// the buffer before the first HistoryPrev.
    /// </summary>
    private int _historyIndex;
    private string? _savedInput;
    private bool _focused = true;
    /// <summary>
    /// Render cache keyed by width; -1 and null mean it must be rebuilt.
    /// </summary>
    private int _cachedWidth = -1;
    private string[]? _cached;
    /// <summary>
    /// Column and width of the popup column, set by RenderCompletions and read by RenderWithFooter;
    /// null when no popup was drawn.
    /// </summary>
    private (int Start, int Width)? _completionRegion;
    /// <summary>
    /// Set by the first typed character when HidePlaceholderAfterInput is on; this class never sets
    /// it back.
    /// </summary>
    private bool _placeholderHidden;
    /// <summary>
    /// Buffer text the current matches were computed against; FilterCompletions compares the live
    /// buffer with it to tell narrowing from unrelated edits.
    /// </summary>
    private string _completionText = "";
    private CompletionCandidate[] _completionMatches = [];
    /// <summary>
    /// Bumped by every OnChanged, so results computed against an older snapshot are rejected in
    /// SetCompletions.
    /// </summary>
    private long _completionRevision;
    private int _completionSelection;
    private CompletionCandidates? _completionBatch;

    public event Action<EditorSubmit>? Submitted;
    public event Action? Changed;
    public bool Focused
    {
        get => _focused;
        set
        {
            lock (_sync)
            {
                // Focus changes go through OnChanged, which clears completions, because a snapshot
                // is only offered while focused.
                if (_focused == value) return;
                _focused = value;
                OnChanged();
            }
        }
    }
    public string Text { get { lock (_sync) return new string(_buffer.ToArray()); } }

    /// <summary>
    /// Offers a context only while focused, with a non-empty buffer, the cursor at the end and no
    /// paste highlight; otherwise the context is null. The returned revision must be handed back to
    /// SetCompletions with the results.
    /// </summary>
    internal (long Revision, CompletionContext? Context) GetCompletionSnapshot(string? workingDirectory)
    {
        lock (_sync)
            return (_completionRevision, _focused && _pos == _buffer.Count && _buffer.Count > 0 && _pasteLength == 0
                ? new(new string([.. _buffer]), _pos, workingDirectory) : null!);
    }
    /// <summary>
    /// Bumps the revision so pending results are discarded, clears matches and requests a redraw.
    /// </summary>
    internal void ResetCompletion() { lock (_sync) OnChanged(); }
    internal void SetCompletions(long revision, CompletionCandidates? batch)
    {
        lock (_sync)
        {
            // Results for an older revision describe text that has since changed, so they are
            // dropped.
            if (revision != _completionRevision) return;
            var oldMatches = _completionMatches;
            var oldSelection = _completionSelection;
            // The selected candidate's text is remembered so MatchCompletions can keep it selected
            // if it is still among the new matches.
            var selected = _completionMatches.ElementAtOrDefault(_completionSelection)?.Text;
            // The batch record is copied with its own candidate collection, so later changes to
            // the caller's collection do not reach this editor.
            _completionBatch = batch is null ? null : batch with { Candidates = [.. batch.Candidates] };
            _completionText = new string([.. _buffer]);
            MatchCompletions(selected);
            // An identical refresh keeps the same matches and selection, so no invalidation or
            // Changed event is raised.
            if (oldMatches.AsSpan().SequenceEqual(_completionMatches) && oldSelection == _completionSelection) return;
            InvalidateLocked();
            Changed?.Invoke();
        }
    }
    private void ClearCompletions() { _completionBatch = null; _completionMatches = []; _completionSelection = 0; }
    private void MatchCompletions(string? selected)
    {
        // The batch is unusable when its replacement start lies outside 0.._pos, for example after
        // the user deleted back past the word.
        if (_completionBatch is null || _completionBatch.ReplacementStart < 0 || _completionBatch.ReplacementStart > _pos)
        { ClearCompletions(); return; }
        // Replacement length is recomputed from the cursor so characters typed since the batch
        // arrived count as the query; with ReplacementStart 4 and _pos 7 the query is the three
        // characters after index 4.
        var batch = _completionBatch with { ReplacementLength = _pos - _completionBatch.ReplacementStart };
        _completionMatches = CompletionProviders.Match(
            new CompletionContext(_completionText, _pos, ""), batch).ToArray();
        // FindIndex yields -1 when the previous selection is gone or none was given; Math.Max
        // turns that into the first match.
        _completionSelection = Math.Max(0, Array.FindIndex(_completionMatches,
            candidate => string.Equals(candidate.Text, selected, batch.Comparison)));
    }
    private void FilterCompletions()
    {
        if (_completionBatch is null) return;
        var text = new string([.. _buffer]);
        var start = _completionBatch.ReplacementStart;
        var limit = Math.Min(text.Length, _completionText.Length);
        int prefix = 0;
        while (prefix < limit && text[prefix] == _completionText[prefix]) prefix++;
        // Matches survive only when the edit simply extended or shortened the text at its end,
        // after the replacement start, and the changed tail holds no whitespace, quote, slash,
        // backslash or backtick. Example: from "run fo" with start 4, typing 'o' gives prefix 6
        // and tail "o", so matches are refiltered; typing a space gives tail " ", so they are
        // cleared.
        bool typedIntended = !_focused || _pasteLength > 0 || _pos != text.Length || text.Length == 0
            || prefix < start || (prefix != text.Length && prefix != _completionText.Length)
            || text[prefix..].Concat(_completionText[prefix..])
                .Any(c => char.IsWhiteSpace(c) || c is '"' or '\'' or '/' or '\\' or '`');
        if (typedIntended)
        {
            ClearCompletions();
            return;
        }
        // The selection is kept only when the text is unchanged; any narrowing passes null, which
        // selects the first match.
        string? selected = text == _completionText ? _completionMatches.ElementAtOrDefault(_completionSelection)?.Text : null;
        _completionText = text;
        MatchCompletions(selected);
    }
    public void SetText(string text)
    {
        lock (_sync)
        {
            _buffer.Clear();
            _buffer.AddRange(text);
            // SetText puts the cursor at the end and, through OnChanged, clears completions.
            _pos = _buffer.Count;
            _preferredColumn = null;
            ClearPasteHighlight();
            OnChanged();
        }
    }
    public void Clear()
    {
        lock (_sync)
        {
            _buffer.Clear();
            _pos = 0;
            _preferredColumn = null;
            ClearPasteHighlight();
            OnChanged();
        }
    }
    public void Invalidate() { lock (_sync) InvalidateLocked(); }
    private void InvalidateLocked() { _cachedWidth = -1; _cached = null; }
    /// <summary>
    /// Only HandleInputLocked passes true, so typed input can narrow the list; every other change
    /// clears it.
    /// </summary>
    private void OnChanged(bool filterCompletions = false)
    {
        _completionRevision++;
        if (filterCompletions) FilterCompletions();
        else ClearCompletions();
        InvalidateLocked();
        Changed?.Invoke();
    }

    public string[] Render(int width)
    {
        // Widths below 1 are clamped; the result is cached per width until the next invalidation.
        width = Math.Max(1, width);
        lock (_sync)
        {
            if (_cached is not null && _cachedWidth == width)
                return _cached;

            // An empty buffer shows the dimmed placeholder with the cursor at 0; a cursor index of
            // -1 omits the marker when unfocused.
            var content = _buffer.Count == 0 && !_placeholderHidden && !string.IsNullOrEmpty(Placeholder)
                ? InsertCursor($"\u001b[2m{Placeholder}\u001b[0m", _focused ? 0 : -1)
                : RenderBuffer(new string(_buffer.ToArray()), _focused ? _pos : -1, _pasteStart, _pasteLength);
            var lines = WrapInput(content, width);
            // RenderCompletions appends its popup rows to lines, so the cached array includes
            // them.
            _completionRegion = _completionMatches.Length == 0 ? null : RenderCompletions(lines, width);
            _cached = [.. lines];
            _cachedWidth = width;
            return _cached;
        }
    }
    private List<string> WrapInput(string content, int width)
    {
        // One column is held back from width, and the prompt is cut to leave at least one column
        // for text; with width 40 and a two-column prompt the text wraps at 37.
        var inputWidth = Math.Max(1, width - 1);
        var prompt = TextMeasure.TruncateToWidth(TextMeasure.ExpandTabs(Prompt), inputWidth - 1);
        var promptWidth = TextMeasure.VisibleWidth(prompt);
        var indent = new string(' ', promptWidth);
        // Continuation rows are indented by the prompt's width so text lines up under the first
        // row.
        var lines = TextMeasure.WrapTextWithAnsi(content, inputWidth - promptWidth)
            .Select((line, index) => (index == 0 ? prompt : indent) + line)
            .ToList();
        var cursorLine = lines.FindIndex(line => line.Contains(CursorMarker, StringComparison.Ordinal));
        if (cursorLine >= 0)
        {
            var cursor = lines[cursorLine].IndexOf(CursorMarker, StringComparison.Ordinal);
            // When the cursor would fall at or beyond the right edge, its marker is moved to a new
            // indented row of its own.
            if (TextMeasure.VisibleWidth(lines[cursorLine][..cursor]) >= width)
            {
                lines[cursorLine] = lines[cursorLine].Replace(CursorMarker, "");
                lines.Insert(cursorLine + 1, indent + CursorMarker);
            }
        }
        return lines;
    }
    static string InsertCursor(string text, int cursorIndex)
    {
        // A negative index means no cursor; an index past the end appends the marker.
        if (cursorIndex < 0) return text;
        return cursorIndex >= text.Length
            ? text + CursorMarker
            : text[..cursorIndex] + CursorMarker + text[cursorIndex..];
    }
    static string RenderBuffer(string text, int cursorIndex, int pasteStart, int pasteLength)
    {
        // Without a paste range only the cursor marker is inserted.
        if (pasteStart < 0 || pasteLength <= 0) return InsertCursor(text, cursorIndex);
        var end = pasteStart + pasteLength;
        var output = new StringBuilder(text.Length + 32);
        // The loop runs to text.Length inclusive so attribute resets and the cursor marker can
        // still be emitted after the last character.
        for (int i = 0; i <= text.Length; i++)
        {
            if (i == pasteStart) output.Append("\u001b[7m");
            if (i == end) output.Append("\u001b[0m");
            if (i == cursorIndex) output.Append(CursorMarker);
            if (i == text.Length) break;
            // Inside the paste range each newline closes the reverse video and reopens it on the
            // next row if more paste follows; "ab\ncd" fully pasted becomes ESC[7mab ESC[0m
            // newline ESC[7mcd ESC[0m.
            if (text[i] == '\n' && i >= pasteStart && i < end)
            {
                output.Append("\u001b[0m\n");
                if (i + 1 < end) output.Append("\u001b[7m");
            }
            else
            {
                output.Append(text[i]);
            }
        }
        return output.ToString();
    }

    /// <summary>Renders the editor framed inside <paramref name="footer"/>. When completions are shown they are
    /// carried by one continuous panel through the input and footer; the status/separator/footer rows are shared
    /// unchanged and the active suggestion keeps the footer accent.</summary>
    internal string[] RenderWithFooter(int width, IComponent footer, FlatPanelVariant? surface = null)
    {
        // The lock is reentrant, so calling Render while it is held is fine.
        lock (_sync)
        {
            var lines = Render(width);
            var hasCompletions = _completionRegion is not null;
            if (surface is { } variant)
            {
                // RenderCompletions always appends exactly two rows, so they are left out of the
                // framed panel.
                var inputRows = lines.Length - (hasCompletions ? 2 : 0);
                var panel = new FlatPanel { Variant = variant, PaddingX = 0 };
                panel.Add(new StaticLines(lines.Take(inputRows)));
                var framed = panel.Render(width);
                // The panel's last framed row is spliced with the first extra popup row: the
                // frame's first start columns, the popup row from column start on, then a slice of
                // the frame width - start - len columns wide.
                if (_completionRegion is var (start, len))
                {
                    var rows = framed[^1];
                    var left = TextMeasure.TruncateToWidth(rows, start);
                    var right = TextMeasure.TruncateToWidth(rows, Math.Max(0, width - start - len));
                    var active = left + lines[inputRows][start..] + right;
                    lines = [.. framed[..^1], active, lines[inputRows + 1]];
                }
                else lines = framed;
            }
            // While the popup is shown it takes the footer's place, so the footer is not rendered.
            return hasCompletions ? lines : [.. lines, .. footer.Render(width)];
        }
    }
    private (int Start, int Width)? RenderCompletions(List<string> lines, int width)
    {
        var cursorLine = lines.FindIndex(line => line.Contains(CursorMarker, StringComparison.Ordinal));
        // Without a cursor marker (unfocused) there is nowhere to attach the popup, so no region
        // is reported.
        if (cursorLine < 0) return null;
        var cursor = lines[cursorLine].IndexOf(CursorMarker, StringComparison.Ordinal);
        var inputIndent = TextMeasure.VisibleWidth(lines[cursorLine][..cursor]);
        var typed = _completionText[_completionBatch!.ReplacementStart..];
        // Up to three candidates are shown starting at the selection, so the selected one is
        // always on the cursor row and the window scrolls with it.
        var rows = _completionMatches.Skip(_completionSelection).Take(3).ToArray();
        var labels = rows.Select(candidate => candidate.Text).ToArray();
        // The first candidate is shown inline after the cursor: only its untyped suffix when it
        // extends the typed text (typed "fo", candidate "foobar" shows "obar"), otherwise prefixed
        // with an arrow.
        labels[0] = labels[0].StartsWith(typed, _completionBatch.Comparison)
            ? labels[0][typed.Length..]
            : " → " + labels[0];
        var indicatorStart = _completionBatch.ReplacementStart;
        // Rewrapping the text with a marker at the replacement start shows where the word begins
        // on screen, so the popup column can line up under it.
        var indicatorLines = WrapInput(_completionText[..indicatorStart]
            + CompletionMarker + typed + CursorMarker, width);
        var indicatorLine = indicatorLines.FindIndex(line => line.Contains(CompletionMarker, StringComparison.Ordinal));
        var indicatorIndent = indicatorLine == cursorLine
            ? TextMeasure.VisibleWidth(
                indicatorLines[indicatorLine][..indicatorLines[indicatorLine].IndexOf(CompletionMarker, StringComparison.Ordinal)])
            : 0;
        var indent = new string(' ', indicatorIndent);
        string indicatorPrefix;
        string baseSuffix;
        if (indicatorLine == cursorLine)
        {
            var value = indicatorLines[indicatorLine];
            var marker = value.IndexOf(CompletionMarker, StringComparison.Ordinal);
            indicatorPrefix = value[..marker];
            baseSuffix = TextMeasure.StripAnsi(value[(marker + CompletionMarker.Length)..]);
        }
        else
        {
            // Wrapping moved the cursor to a later physical row; never paint ANSI from
            // shown-command styling over an unrelated earlier editor value row.
            indicatorPrefix = "";
            baseSuffix = TextMeasure.StripAnsi(lines[cursorLine]);
        }
        // Keep all descriptions in one stable block.
        var labelWidth = Math.Max(inputIndent - indicatorIndent + TextMeasure.VisibleWidth(labels[0]),
            labels.Skip(1).Select(TextMeasure.VisibleWidth).DefaultIfEmpty(0).Max());
        for (int i = 0; i < labels.Length; i++)
            if (rows[i].Description is { Length: > 0 } note)
                labels[i] = TextMeasure.FitToWidth(labels[i],
                    labelWidth - (i == 0 ? inputIndent - indicatorIndent : 0)) + "  — " + note;
        // Popup width is the widest label plus one, but never more than fits between the popup
        // column and width - 1.
        var maxLabel = Math.Min(Math.Max(1, width - 1) - indicatorIndent,
            Math.Max(inputIndent - indicatorIndent + TextMeasure.VisibleWidth(labels[0]),
                labels.Skip(1).Select(TextMeasure.VisibleWidth).DefaultIfEmpty(0).Max()) + 1);
        var inputSurface = FlatPanelTheme.For(FlatPanelVariant.Panel).BackgroundSgr;
        var visible = FitCompletionLabel(labels[0], maxLabel - (inputIndent - indicatorIndent));
        // Cursor rendering resets attributes after the grapheme it draws.  Re-apply the shared shown-command slot
        // before the base remainder so the popup stays attached to the footer instead of showing a terminal gap.
        lines[cursorLine] = indicatorPrefix + "\u001b[0m" + inputSurface + baseSuffix
            + CursorMarker + "\u001b[2m" + visible + "\u001b[0m";
        // Two rows are always added, blank when there are fewer candidates, so the popup has a
        // fixed height that RenderWithFooter depends on.
        for (int i = 1; i < 3; i++)
        {
            var candidate = i < labels.Length ? labels[i] : "";
            var rendered = i < rows.Length
                ? RenderAlternative(candidate, rows[i].Text, typed, maxLabel, _completionBatch.Comparison) : FitCompletionLabel(candidate, maxLabel);
            lines.Add(indent + inputSurface + rendered + "\u001b[0m");
        }
        return (indicatorIndent, maxLabel);
    }
    /// <summary>
    /// Draws a popup row dim, with the characters matching the query in normal intensity.
    /// </summary>
    private static string RenderAlternative(string label, string candidate, string query, int width, StringComparison comparison)
    {
        if (width <= 0) return "";
        var matched = new bool[candidate.Length];
        // A contiguous match is preferred; otherwise query runes are matched as a subsequence, and
        // matching stops at the first rune not found, keeping earlier hits; "fb" in "foobar"
        // lights indexes 0 and 3.
        var contiguous = candidate.IndexOf(query, comparison);
        if (contiguous >= 0) Array.Fill(matched, true, contiguous, query.Length);
        else
        {
            int search = 0;
            foreach (var rune in query.EnumerateRunes())
            {
                var index = candidate.IndexOf(rune.ToString(), search, comparison);
                if (index < 0) break;
                Array.Fill(matched, true, index, rune.Utf16SequenceLength);
                search = index + rune.Utf16SequenceLength;
            }
        }
        // When the label is truncated, highlighting stops before the ellipsis; the matched.Length
        // check keeps description text after the candidate unhighlighted.
        var prefixLength = TextMeasure.VisibleWidth(label) > width
            ? TextMeasure.TruncateToWidth(label, width - 1).Length
            : label.Length;
        var fitted = FitCompletionLabel(label, width);
        var value = new StringBuilder();
        bool? current = null;
        for (int i = 0; i < fitted.Length; i++)
        {
            var active = i < prefixLength && i < matched.Length && matched[i];
            if (current != active)
            {
                value.Append(active ? "\u001b[22m" : "\u001b[2m");
                current = active;
            }
            value.Append(fitted[i]);
        }
        return value.ToString();
    }
    static string FitCompletionLabel(string label, int width)
    {
        if (width <= 0) return "";
        if (TextMeasure.VisibleWidth(label) > width)
            label = TextMeasure.TruncateToWidth(label, width - 1) + "…";
        return TextMeasure.FitToWidth(label, width);
    }
    bool MoveCompletion(int delta)
    {
        // Returns true whenever matches exist, even when clamped at either end, so Up and Down
        // never fall through to cursor moves or history while the popup is open.
        if (_completionMatches.Length == 0) return false;
        var next = Math.Clamp(_completionSelection + delta, 0, _completionMatches.Length - 1);
        if (next != _completionSelection)
        {
            _completionSelection = next;
            InvalidateLocked();
            Changed?.Invoke();
        }
        return true;
    }
    bool AcceptCompletion()
    {
        if (_completionMatches.Length == 0) return false;
        // Replaces the text from the replacement start to the cursor with the selected candidate;
        // the caller must still run OnChanged.
        var start = _completionBatch!.ReplacementStart;
        _buffer.RemoveRange(start, _pos - start);
        _buffer.InsertRange(start, _completionMatches[_completionSelection].Text);
        _pos = _buffer.Count;
        ClearCompletions();
        return true;
    }

    public void HandleInput(string data)
    {
        // Empty input is ignored without taking the lock.
        if (string.IsNullOrEmpty(data))
            return;
        lock (_sync)
        {
        HandleInputLocked(data);
        }
    }

    private void HandleInputLocked(string data)
    {

        int offset = 0;
        bool changed = false;
        while (offset < data.Length)
        {
            // Refiltering between steps lets later keys in the same chunk, such as Tab after typed
            // letters, act on the narrowed list.
            if (changed) FilterCompletions();
            // Any further input ends the paste highlight and counts as a change so it is redrawn
            // without it.
            if (ClearPasteHighlight()) changed = true;
            var c = data[offset];
            if (c == '\x1b')
            {
                // Bracketed paste: everything up to the closing marker is inserted verbatim, or
                // the rest of the chunk if the marker is missing.
                if (data.AsSpan(offset).StartsWith("\x1b[200~"))
                {
                    var start = offset + "\x1b[200~".Length;
                    var end = data.IndexOf("\x1b[201~", start, StringComparison.Ordinal);
                    if (end < 0) end = data.Length;
                    InsertPastedText(data.AsSpan(start, end - start));
                    changed |= end > start;
                    offset = end < data.Length ? end + "\x1b[201~".Length : end;
                }
                else
                {
                    offset = HandleEscape(data, offset, ref changed);
                }
            }
            else if (c >= 0x20 && c != '\x7f')
            {
                if (HidePlaceholderAfterInput) _placeholderHidden = true;
                _preferredColumn = null;
                _buffer.Insert(_pos, c); _pos++; changed = true; offset++;
            }
            else if (c is '\x7f' or '\b')
            {
                if (_pos > 0) { _preferredColumn = null; _buffer.RemoveAt(_pos - 1); _pos--; changed = true; }
                offset++;
            }
            else
            {
                // Other control characters go through the keymap first; Ctrl-P and Ctrl-N are
                // fallbacks when unbound, trying the popup, then a line move, then history.
                if (Keymap.Normalize(c) is { } key && Keymap.TryResolve(key, out var action))
                {
                    if (PerformAction(action)) changed = true;
                    // Submit has already run OnChanged, so the change flag is dropped to avoid a
                    // second notification.
                    if (action == KeyAction.Submit) changed = false;
                }
                else if (c == 16) // C-p
                { if (!MoveCompletion(-1) && !MoveVertically(-1)) HistoryPrev(); }
                else if (c == 14) // C-n
                { if (!MoveCompletion(1) && !MoveVertically(1)) HistoryNext(); }
                offset++;
            }
        }
        // One notification per chunk, with filtering so typing narrows completions instead of
        // clearing them.
        if (changed) OnChanged(true);
    }
    void InsertPastedText(ReadOnlySpan<char> text)
    {
        _preferredColumn = null;
        _pasteStart = _pos;
        for (int i = 0; i < text.Length; i++)
        {
            var c = text[i];
            // CR and CRLF become LF, so "a\r\nb\rc" is inserted as "a\nb\nc".
            if (c == '\r') { if (i + 1 < text.Length && text[i + 1] == '\n') i++; c = '\n'; }
            // CRLF clipboard text enters the prompt as its logical LF text; Return still submits.
            _buffer.Insert(_pos++, c);
        }
        _pasteLength = _pos - _pasteStart;
        // An empty paste leaves no highlight.
        if (_pasteLength == 0) _pasteStart = -1;
    }
    bool ClearPasteHighlight()
    {
        if (_pasteStart < 0) return false;
        _pasteStart = -1; _pasteLength = 0;
        return true;
    }

    /// <summary>Execute the editor action a configured key binding resolved to.</summary>
    /// <returns>True when the action changed the buffer.</returns>
    bool PerformAction(KeyAction action)
    {
        // Prev and Next keep the remembered column so repeated vertical moves return to it.
        if (action is not (KeyAction.Prev or KeyAction.Next))
            _preferredColumn = null;
        switch (action)
        {
            case KeyAction.AcceptCompletion:
                return AcceptCompletion();
            case KeyAction.MoveLineStart:
                // Movement cases return false because MoveTo already raises OnChanged when the
                // cursor moves.
                MoveTo(0);
                return false;
            case KeyAction.MoveLineEnd:
                MoveTo(_buffer.Count);
                return false;
            case KeyAction.MoveCharLeft:
                if (_pos > 0) MoveTo(_pos - 1);
                return false;
            case KeyAction.MoveCharRight:
                if (_pos < _buffer.Count) MoveTo(_pos + 1);
                return false;
            case KeyAction.MoveWordLeft:
                MoveTo(WordLeft(_pos));
                return false;
            case KeyAction.MoveWordRight:
                MoveTo(WordRight(_pos));
                return false;
            case KeyAction.Prev:
                if (!MoveCompletion(-1) && !MoveVertically(-1)) HistoryPrev();
                return false;
            case KeyAction.Next:
                if (!MoveCompletion(1) && !MoveVertically(1)) HistoryNext();
                return false;
            case KeyAction.InsertNewline:
                _buffer.Insert(_pos++, '\n');
                return true;
            case KeyAction.DeleteCharForward:
                if (_pos < _buffer.Count) { _buffer.RemoveAt(_pos); return true; }
                return false;
            case KeyAction.DeleteCharBackward:
                if (_pos > 0) { _buffer.RemoveAt(_pos - 1); _pos--; return true; }
                return false;
            case KeyAction.KillToLineStart:
                if (_pos > 0) { _buffer.RemoveRange(0, _pos); _pos = 0; return true; }
                return false;
            case KeyAction.KillToLineEnd:
                if (_pos < _buffer.Count) { _buffer.RemoveRange(_pos, _buffer.Count - _pos); return true; }
                return false;
            case KeyAction.DeleteWordBackward:
            {
                var start = WordLeft(_pos);
                if (start < _pos) { _buffer.RemoveRange(start, _pos - start); _pos = start; return true; }
                return false;
            }
            case KeyAction.OpenInEditor:
                OpenInEditor();
                return true;
            case KeyAction.Submit:
                Submit();
                return false;
            case KeyAction.ClearInput:
                if (_buffer.Count > 0) { _buffer.Clear(); _pos = 0; return true; }
                return false;
            case KeyAction.Eof:
                // On an empty buffer Eof is reported to listeners; otherwise it deletes the
                // character under the cursor.
                if (_buffer.Count == 0) { Submitted?.Invoke(new EditorSubmit(KeyAction.Eof, "")); return false; }
                if (_pos < _buffer.Count) { _buffer.RemoveAt(_pos); return true; }
                return false;
            case KeyAction.Quit:
            case KeyAction.CancelTurn:
            case KeyAction.SwitchModel:
            case KeyAction.ListSessions:
            case KeyAction.NewSession:
            case KeyAction.RestartSession:
                // These actions do not touch the buffer; they are passed to listeners as submits
                // with empty text.
                Submitted?.Invoke(new EditorSubmit(action, ""));
                return false;
            default:
                return false;
        }
    }

    /// <summary>Handle an escape sequence the default layer may remap.</summary>
    /// <returns>The offset just past the sequence; <paramref name="changed"/> reports whether the buffer changed.</returns>
    int HandleEscape(string data, int start, ref bool changed)
    {
        // Reads one token from data at start and reports the offset just past it.
        var token = AnsiInput.Read(data, start, out int next);
        // Named keys are resolved through the keymap first, so bindings override the built-in
        // handling below.
        if (token.KeyToken is { } named && Keymap.TryResolve(named, out var action))
        {
            if (PerformAction(action)) changed = true;
            return next;
        }
        if (token.Key == AnsiInput.Key.Control && token.Character is 'n' or 'p')
        {
            int direction = token.Character == 'p' ? -1 : 1;
            if (!MoveCompletion(direction) && !MoveVertically(direction))
            { if (direction < 0) HistoryPrev(); else HistoryNext(); }
            return next;
        }
        // Shift+Enter or Alt+Enter inserts a newline rather than submitting.
        if (token.Key == AnsiInput.Key.Enter && (token.Shift || token.Alt))
        {
            _preferredColumn = null;
            _buffer.Insert(_pos++, '\n');
            changed = true;
            return next;
        }
        switch (token.Key)
        {
            case AnsiInput.Key.Escape:
                // A bare Escape does nothing unless the keymap binds "esc".
                if (Keymap.TryResolve("esc", out var escAction) && PerformAction(escAction)) changed = true;
                break;
            case AnsiInput.Key.Left:
                // Ctrl+Left and Ctrl+Right move by words, the plain keys by one character.
                if (token.Ctrl) MoveTo(WordLeft(_pos));
                else if (_pos > 0) MoveTo(_pos - 1);
                break;
            case AnsiInput.Key.Right:
                if (token.Ctrl) MoveTo(WordRight(_pos));
                else if (_pos < _buffer.Count) MoveTo(_pos + 1);
                break;
            case AnsiInput.Key.Up:
                if (!MoveCompletion(-1) && !MoveVertically(-1)) HistoryPrev();
                break;
            case AnsiInput.Key.Down:
                if (!MoveCompletion(1) && !MoveVertically(1)) HistoryNext();
                break;
            case AnsiInput.Key.Home:
                MoveTo(0);
                break;
            case AnsiInput.Key.End:
                MoveTo(_buffer.Count);
                break;
            case AnsiInput.Key.Delete:
                _preferredColumn = null;
                if (_pos < _buffer.Count) { _buffer.RemoveAt(_pos); changed = true; }
                break;
            case AnsiInput.Key.Backspace:
                _preferredColumn = null;
                if (_pos > 0) { _buffer.RemoveAt(_pos - 1); _pos--; changed = true; }
                break;
            case AnsiInput.Key.Character:
                if (!token.Ctrl && !token.Alt)
                {
                    if (HidePlaceholderAfterInput) _placeholderHidden = true;
                    _preferredColumn = null;
                    _buffer.Insert(_pos, token.Character);
                    _pos++;
                    changed = true;
                }
                break;
            case AnsiInput.Key.Alt:
                if (token.AltToken is { } alt && Keymap.TryResolve(alt, out var altAction) && PerformAction(altAction))
                    changed = true;
                break;
        }
        return next;
    }
    void Submit()
    {
        // While suggestions are shown, Enter accepts the selected one instead of submitting.
        if (AcceptCompletion()) { OnChanged(); return; }
        var text = new string(_buffer.ToArray());
        // Blank text and a repeat of the last history entry are not recorded.
        if (!string.IsNullOrWhiteSpace(text) && (_history.Count == 0 || _history[^1] != text))
            _history.Add(text);
        _buffer.Clear();
        _pos = 0;
        _preferredColumn = null;
        // Browsing restarts past the newest entry, and the saved draft is dropped.
        _historyIndex = _history.Count;
        _savedInput = null;
        // OnChanged runs before Submitted, so listeners see an already emptied editor.
        OnChanged();
        Submitted?.Invoke(new EditorSubmit(KeyAction.Submit, text));
    }

    void HistoryPrev()
    {
        if (_historyIndex <= 0) return;
        // Leaving the bottom of history saves the current draft so HistoryNext can restore it.
        if (_historyIndex == _history.Count)
            _savedInput = new string(_buffer.ToArray());
        _historyIndex--;
        SetTextInternal(_history[_historyIndex]);
    }
    void HistoryNext()
    {
        if (_historyIndex >= _history.Count) return;
        _historyIndex++;
        // Stepping past the newest entry restores the saved draft, or empty text if none was
        // saved.
        var text = _historyIndex >= _history.Count ? (_savedInput ?? "") : _history[_historyIndex];
        SetTextInternal(text);
    }
    /// <summary>
    /// Same as SetText but for callers already holding the lock; the cursor goes to the end.
    /// </summary>
    void SetTextInternal(string text)
    {
        _buffer.Clear();
        _buffer.AddRange(text);
        _pos = _buffer.Count;
        _preferredColumn = null;
        OnChanged();
    }
    void MoveTo(int newPos)
    {
        _preferredColumn = null;
        // Positions are clamped to the buffer, and Changed is raised only when the cursor actually
        // moves.
        newPos = Math.Clamp(newPos, 0, _buffer.Count);
        if (newPos != _pos) { _pos = newPos; OnChanged(); }
    }
    /// <summary>
    /// Returns false on the first line going up or the last line going down, so callers fall back
    /// to history. In "abcdef\nxy", moving down from index 4 lands at 9 (column capped at 2) yet
    /// remembers column 4, so moving up returns to index 4.
    /// </summary>
    bool MoveVertically(int direction)
    {
        var line = _pos; while (line > 0 && _buffer[line - 1] != '\n') line--;
        var column = _preferredColumn ?? (_pos - line);
        int target, targetEnd;
        if (direction < 0)
        {
            if (line == 0) return false;
            targetEnd = line - 1;
            target = targetEnd; while (target > 0 && _buffer[target - 1] != '\n') target--;
        }
        else
        {
            var end = _pos; while (end < _buffer.Count && _buffer[end] != '\n') end++;
            if (end == _buffer.Count) return false;
            target = end + 1;
            targetEnd = target; while (targetEnd < _buffer.Count && _buffer[targetEnd] != '\n') targetEnd++;
        }
        _preferredColumn = column;
        var position = target + Math.Min(column, targetEnd - target);
        if (position != _pos) { _pos = position; OnChanged(); }
        return true;
    }
    /// <summary>
    /// Skips spaces backwards, then the word before them; only ' ' separates words, so in "foo bar"
    /// from 7 the result is 4.
    /// </summary>
    int WordLeft(int pos)
    {
        if (pos == 0) return 0;
        var i = pos - 1;
        while (i > 0 && _buffer[i] == ' ') i--;
        while (i > 0 && _buffer[i - 1] != ' ') i--;
        return i;
    }
    /// <summary>
    /// Skips the rest of the current word and then its trailing spaces, landing at the start of the
    /// next word.
    /// </summary>
    int WordRight(int pos)
    {
        var n = _buffer.Count;
        if (pos >= n) return n;
        var i = pos;
        while (i < n && _buffer[i] != ' ') i++;
        while (i < n && _buffer[i] == ' ') i++;
        return i;
    }
    void OpenInEditor()
    {
        // EDITOR wins over VISUAL; vi is used when neither is set.
        var editor = Environment.GetEnvironmentVariable("EDITOR") ?? Environment.GetEnvironmentVariable("VISUAL") ?? "vi";
        // A fresh GUID name keeps concurrent sessions from sharing a temp file.
        var file = Path.Combine(Path.GetTempPath(), $"opentap-ai-prompt-{Guid.NewGuid():N}.txt");
        try
        {
            File.WriteAllText(file, new string(_buffer.ToArray()));
            var psi = new ProcessStartInfo(editor, file) { UseShellExecute = false };
            using var proc = Process.Start(psi);
            // Waits for the editor to exit while the editor's lock is still held, so input and
            // rendering wait too.
            proc?.WaitForExit();
            // Only a zero exit code replaces the buffer; trailing line breaks the editor adds are
            // trimmed.
            if (proc != null && proc.ExitCode == 0 && File.Exists(file))
            {
                var text = File.ReadAllText(file).TrimEnd('\n', '\r');
                SetTextInternal(text);
            }
        }
        catch { /* editor failed — leave buffer unchanged */ }
        finally { try { File.Delete(file); } catch { } }
    }
}
