/*
 * A fuzzy-filtered list picker for the terminal UI. It keeps every item plus an optional set of
 * key-bound actions. HandleInput turns keystrokes into query edits, selection moves or a select,
 * action or cancel outcome, and each query change goes through RefilterLocked to rebuild the
 * ordered match list. Render draws the query line, a status line and the visible window of matches
 * inside a FlatPanel, and caches the lines per width until a state change invalidates them.
 * Mutable state is guarded by _sync, and in the methods that raise events, the events fire only
 * after the lock is left.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using OpenTap;

namespace OpenTap.Ai.Cli.Tui.Components;

public sealed class Picker<T> : IComponent, IFocusable, IInputHandler, IHeightAware
{
    private readonly List<PickerItem<T>> _items = new();
    private readonly List<PickerAction<T>> _actions = new();
    /// <summary>
    /// Pinned items sort ahead of all unpinned ones whatever their score; the default predicate
    /// pins nothing.
    /// </summary>
    private readonly Func<PickerItem<T>, bool> _pin;
    /// <summary>
    /// Rebuilt by RefilterLocked; _selected and _scroll index into this filtered list, not into
    /// _items.
    /// </summary>
    private List<Match> _matches = new();
    private int _selected;
    private int _scroll;
    private string _query = "";
    private bool _loading;
    private string[]? _cached;
    /// <summary>
    /// -1 marks the cache empty; it can never equal a real width because Render clamps width to at
    /// least 1.
    /// </summary>
    private int _cachedWidth = -1;
    private readonly object _sync = new();

    public Picker(string title, IEnumerable<PickerItem<T>> items,
        Func<PickerItem<T>, bool>? pin = null, string initialQuery = "")
    {
        Title = title;
        _pin = pin ?? (_ => false);
        _items.AddRange(items);
        _query = initialQuery ?? "";
        // Builds the initial match list so that initialQuery already filters the first render.
        RefilterLocked();
    }

    public string Title { get; set; }
    public string? Subtitle { get; set; }
    public string LoadingText { get; set; } = "Loading…";
    public string EmptyText { get; set; } = "No results";
    public string ErrorText { get; set; } = "";
    public string CountLabel { get; set; } = "items";
    private int _terminalRows = 36;

    /// <summary>Live viewport size used for both PageUp/PageDown movement and
    /// scroll-window height, so paging motion matches what gets redrawn.</summary>
    public int TerminalRows
    {
        get { lock (_sync) return _terminalRows; }
        set
        {
            lock (_sync)
            {
                // Clamped to at least one row; an unchanged value returns early and raises no
                // Changed.
                var rows = Math.Max(1, value);
                if (_terminalRows == rows) return;
                _terminalRows = rows;
                InvalidateLocked();
            }
            // Raised after leaving the lock, so handlers never run while _sync is held.
            Changed?.Invoke();
        }
    }

    public int MinimumVisibleRows { get; set; } = 12;

    public string Query { get { lock (_sync) return _query; } }
    public int MatchCount { get { lock (_sync) return _matches.Count; } }

    public bool Loading
    {
        get { lock (_sync) return _loading; }
        set
        {
            lock (_sync)
            {
                if (_loading == value) return;
                _loading = value;
                InvalidateLocked();
            }
            Changed?.Invoke();
        }
    }

    private bool _focused = true;

    public bool Focused
    {
        get { return _focused; }
        set
        {
            // Only the cache is cleared and no Changed is raised; the next Render shows or hides
            // the query cursor.
            lock (_sync)
            {
                if (_focused == value) return;
                _focused = value;
                InvalidateLocked();
            }
        }
    }

    public event Action<T>? Selected;
    public event Action<PickerAction<T>, T>? ActionTriggered;
    public event Action? Cancelled;
    public event Action? Changed;

    public void SetItems(IEnumerable<PickerItem<T>> items)
    {
        lock (_sync)
        {
            _items.Clear();
            _items.AddRange(items);
            // RefilterLocked clamps the old selection index into the new list and resets
            // scrolling.
            RefilterLocked();
        }
        Changed?.Invoke();
    }

    public void AddAction(PickerAction<T> action)
    {
        lock (_sync)
        {
            _actions.Add(action);
            InvalidateLocked();
        }
        Changed?.Invoke();
    }

    public void SelectFirst(Func<T, bool> predicate)
    {
        lock (_sync)
        {
            // Searches the current filtered order; when nothing matches, selection is left alone
            // and Changed is skipped.
            var idx = _matches.FindIndex(m => predicate(m.Item.Value));
            if (idx < 0) return;
            _selected = idx;
            EnsureSelectionVisibleLocked(VisibleRowsLocked());
            InvalidateLocked();
        }
        Changed?.Invoke();
    }

    public void Invalidate()
    {
        lock (_sync) InvalidateLocked();
    }

    private void InvalidateLocked()
    {
        _cachedWidth = -1;
        _cached = null;
    }

    public string[] Render(int width)
    {
        width = Math.Max(1, width);
        lock (_sync)
        {
            // A cache hit needs both cached lines and the same width; any mutation clears the
            // cache through InvalidateLocked.
            if (_cached != null && _cachedWidth == width) return _cached;
            var visible = VisibleRowsLocked();
            // Re-run here because TerminalRows may have changed the window size since the last
            // move.
            EnsureSelectionVisibleLocked(visible);
            int contentWidth = Math.Max(1, width - 2);
            var body = new List<string>();
            // For example "3/10 items", followed by each action hint joined with " · "; a
            // non-blank ErrorText replaces the whole status.
            var status = _loading ? LoadingText : $"{_matches.Count}/{_items.Count} {CountLabel}";
            if (!_loading && _actions.Count > 0)
                status += " · " + string.Join(" · ", _actions.Select(a => a.Hint));
            if (!string.IsNullOrWhiteSpace(ErrorText)) status = ErrorText;
            // The cursor sits at the end of the query when focused; -1 is passed otherwise.
            body.Add("> " + ModalFrame.InsertCursor(_query, _focused ? _query.Length : -1));
            body.Add("\x1b[2m" + status + "\x1b[0m");
            // Precedence of the list area: error, then loading with no matches yet, then empty
            // text, then the rows.
            if (!string.IsNullOrWhiteSpace(ErrorText))
                body.Add("\x1b[31m" + ErrorText + "\x1b[0m");
            else if (_loading && _matches.Count == 0)
                body.Add("\x1b[2m" + LoadingText + "\x1b[0m");
            else if (_matches.Count == 0)
                body.Add("\x1b[2m" + EmptyText + "\x1b[0m");
            else
            {
                // With _scroll 5, visible 12 and 8 matches, end is 8, so rows 5 to 7 are drawn.
                int end = Math.Min(_scroll + visible, _matches.Count);
                // Two more columns are reserved for the prefix, which is either the marker plus a
                // space or two spaces.
                int rowWidth = Math.Max(1, contentWidth - 2);
                var raw = new List<(string Prefix, string Text)>();
                for (int i = _scroll; i < end; i++)
                {
                    bool selected = i == _selected;
                    var prefix = selected ? "\x1b[36;1m›\x1b[0m " : "  ";
                    raw.Add((prefix, _matches[i].Item.Render(_matches[i].Item.Value, selected, rowWidth)));
                }
                // Columns are aligned over the visible rows only, so column widths can shift as
                // the window scrolls.
                var aligned = AlignTabbedRows(raw.Select(r => r.Text).ToArray(), rowWidth);
                for (int i = 0; i < raw.Count; i++) body.Add(raw[i].Prefix + aligned[i]);
            }
            // With no Subtitle set, the panel subtitle repeats the status text.
            var panel = new FlatPanel { Variant = FlatPanelVariant.Panel, Title = Title, Subtitle = Subtitle ?? status, PaddingX = 1, PaddingY = 0 };
            panel.Add(new StaticLines(body));
            _cached = panel.Render(width);
            _cachedWidth = width;
            return _cached;
        }
    }

    public void HandleInput(string data)
    {
        if (string.IsNullOrEmpty(data)) return;
        // The outcome is recorded inside the lock and the matching event is raised after it is
        // released.
        T selectedValue = default!;
        bool selectIt = false;
        bool cancelIt = false;
        PickerAction<T>? toInvoke = null;
        T actionCtx = default!;
        lock (_sync)
        {
            int pos = 0;
            while (pos < data.Length)
            {
                // Reads one token starting at pos and advances pos, so a single data string such
                // as pasted text can carry several keys.
                var token = AnsiInput.Read(data, pos, out pos);
                var act = _actions.FirstOrDefault(a => a.Matches(token));
                // Actions are checked before built-in keys and override them; an action that needs
                // a selection is skipped while there are no matches, and the key falls through to
                // normal handling.
                if (act != null && (!act.RequiresSelection || _matches.Count > 0))
                {
                    toInvoke = act;
                    // With no matches the action gets default(T) as its context.
                    if (_matches.Count > 0)
                        actionCtx = _matches[_selected].Item.Value;
                    // Any tokens after an action's key are dropped.
                    break;
                }
                switch (token.Key)
                {
                    case AnsiInput.Key.Character:
                        _query += token.Character;
                        RefilterLocked();
                        break;
                    case AnsiInput.Key.Backspace:
                        // Backspace on an empty query does nothing and does not refilter.
                        if (_query.Length == 0) break;
                        _query = _query[..^1];
                        RefilterLocked();
                        break;
                    case AnsiInput.Key.Up:
                        MoveLocked(-1);
                        break;
                    case AnsiInput.Key.Down:
                        MoveLocked(1);
                        break;
                    case AnsiInput.Key.Home:
                        _selected = 0;
                        EnsureSelectionVisibleLocked(VisibleRowsLocked());
                        InvalidateLocked();
                        break;
                    case AnsiInput.Key.End:
                        // On an empty list End yields 0, the same as Home.
                        _selected = Math.Max(0, _matches.Count - 1);
                        EnsureSelectionVisibleLocked(VisibleRowsLocked());
                        InvalidateLocked();
                        break;
                    case AnsiInput.Key.PageUp:
                        MoveLocked(-VisibleRowsLocked());
                        break;
                    case AnsiInput.Key.PageDown:
                        MoveLocked(VisibleRowsLocked());
                        break;
                    case AnsiInput.Key.Enter:
                        // Enter with no matches sets nothing, so the loop goes on to the next
                        // token.
                        if (_matches.Count > 0)
                        {
                            selectedValue = _matches[_selected].Item.Value;
                            selectIt = true;
                        }
                        break;
                    case AnsiInput.Key.Escape:
                        cancelIt = true;
                        break;
                    case AnsiInput.Key.Control:
                        if (token.Character == 'p')
                            MoveLocked(-1);
                        else if (token.Character == 'n')
                            MoveLocked(1);
                        else if (token.Character == 'c')
                            cancelIt = true;
                        break;
                }
                // Tokens after Enter or Escape are discarded.
                if (selectIt || cancelIt) break;
            }
        }
        // At most one event fires per call, in the order select, action, cancel, and otherwise
        // Changed.
        if (selectIt) { Selected?.Invoke(selectedValue); return; }
        if (toInvoke != null) { ActionTriggered?.Invoke(toInvoke, actionCtx); return; }
        if (cancelIt) { Cancelled?.Invoke(); return; }
        Changed?.Invoke();
    }

    private void MoveLocked(int delta)
    {
        // Returning on an empty list keeps the Clamp upper bound from becoming -1.
        if (_matches.Count == 0) return;
        // With 20 matches, selection 15 and PageDown of 12 rows, 27 clamps to 19.
        _selected = Math.Clamp(_selected + delta, 0, _matches.Count - 1);
        EnsureSelectionVisibleLocked(VisibleRowsLocked());
        InvalidateLocked();
    }

    private int VisibleRowsLocked() => ModalFrame.VisibleRows(_terminalRows, MinimumVisibleRows);

    private void EnsureSelectionVisibleLocked(int visibleRows) =>
        ModalFrame.EnsureSelectionVisible(_matches.Count, visibleRows, ref _selected, ref _scroll);

    private void RefilterLocked()
    {
        // The query is trimmed only for scoring; _query itself keeps surrounding spaces.
        var q = _query.Trim();
        // Items scoring int.MaxValue are dropped. The rest are ordered pinned first (true sorts
        // after false, so descending), then by lower score, then by original position for a stable
        // tie order.
        _matches = _items
            .Select((item, idx) => (item, idx, Score: FuzzyMatch.Score(item.SearchText, q), Pinned: _pin(item)))
            .Where(x => x.Score < int.MaxValue)
            .OrderByDescending(x => x.Pinned)
            .ThenBy(x => x.Score)
            .ThenBy(x => x.idx)
            .Select(x => new Match(x.item, x.Score, x.idx, x.Pinned))
            .ToList();
        // The index is kept rather than the item, so the selection can land on a different item;
        // an empty list gives 0.
        _selected = Math.Clamp(_selected, 0, Math.Max(0, _matches.Count - 1));
        // Scrolling restarts at the top; Render or the next move scrolls back to the selection.
        _scroll = 0;
        InvalidateLocked();
    }

    /// <summary>Align tab-separated cells into fixed columns. Consecutive visible
    /// columns share one gutter, and all padding is subtracted from the available
    /// width before truncation.</summary>
    private static string[] AlignTabbedRows(IReadOnlyList<string> rows, int width)
    {
        if (rows.Count == 0) return Array.Empty<string>();
        // Without any tab, each row is simply fitted to the width.
        if (!rows.Any(r => r.Contains('\t', StringComparison.Ordinal)))
            return rows.Select(r => TextMeasure.FitToWidth(r, width)).ToArray();

        var parts = rows.Select(r => r.Split('\t')).ToArray();
        // Rows with fewer cells leave the later columns empty for that row.
        int columns = parts.Max(r => r.Length);
        var widths = new int[columns];
        for (int col = 0; col < columns; col++)
        {
            int max = 0;
            foreach (var row in parts)
                if (col < row.Length) max = Math.Max(max, TextMeasure.VisibleWidth(row[col]));
            widths[col] = max;
        }
        // One gutter between consecutive visible columns. A trailing empty middle
        // column would otherwise inherit width 0 yet still emit `width + 3`.
        int gutters = 0;
        // For widths [10, 0, 5] and width 30, gutters is 3 + 5 = 8, so the first column may use up
        // to 22 and stays 10.
        for (int col = 1; col < columns; col++)
            if (widths[col] > 0) gutters += 3 + widths[col];
        // Only the first column shrinks to make room, and it keeps at least one column.
        int firstWidth = Math.Max(1, Math.Min(widths[0], width - gutters));

        var result = new string[rows.Count];
        for (int row = 0; row < parts.Length; row++)
        {
            var sb = new StringBuilder();
            var cells = parts[row];
            for (int col = 0; col < cells.Length; col++)
            {
                int cellWidth = col == 0 ? firstWidth : widths[col];
                var cell = TextMeasure.FitToWidth(cells[col], Math.Max(1, cellWidth));
                sb.Append(cell);
                // A gutter is added only when a later cell has text, so trailing empty cells
                // produce no padding.
                bool hasLaterText = false;
                for (int later = col + 1; later < cells.Length; later++)
                    if (cells[later].Length > 0) { hasLaterText = true; break; }
                if (hasLaterText)
                {
                    // Pads the cell to its column width, then adds the three-space gutter.
                    int pad = Math.Max(0, cellWidth - TextMeasure.VisibleWidth(cell));
                    sb.Append(new string(' ', pad + 3));
                }
            }
            // Trimming and a final fit keep every row within width even when the other columns
            // alone exceed it.
            result[row] = TextMeasure.FitToWidth(sb.ToString().TrimEnd(), width);
        }
        return result;
    }

    /// <summary>
    /// Pairs each matched item with the score, original index and pin flag that placed it in the
    /// order.
    /// </summary>
    private readonly record struct Match(PickerItem<T> Item, int Score, int Ordinal, bool Pinned);
}
