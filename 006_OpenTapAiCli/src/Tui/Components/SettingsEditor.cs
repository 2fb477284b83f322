/*
 * Draws and drives a terminal panel that edits one annotated settings document in four modes: a
 * scrolling list of rows, a table for an object collection, a single-line text editor, and a
 * filterable choice list. HandleInput decodes key tokens and sends each one to the handler for the
 * current mode. It checks choosing first, then editing, then the open table, then the row list,
 * and Render picks its line builder in the same order. All mutable state sits behind one lock, and
 * every input pass clears the cached lines so the next Render rebuilds them. Changes go through
 * the document, which returns an error message or null; after a change the view finds its
 * selection again by path instead of trusting the old index.
 */
using OpenTap.Ai.Cli.Settings;

namespace OpenTap.Ai.Cli.Tui.Components;

// Editor for one settings group. Each instance keeps its own selection and scroll offset.
internal sealed class SettingsEditor : IComponent, IFocusable, IInputHandler, IHeightAware
{
    /// <summary>
    /// Source of the rows, collection tables and every mutation; each mode reads from it and writes
    /// back through it.
    /// </summary>
    private readonly AnnotatedSettingsDocument _document;
    /// <summary>
    /// Guards all mutable fields; public members take it, and every method whose name ends in
    /// Locked expects the caller to hold it already.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Text being typed in edit mode; BeginEditLocked reloads it from the row each time, so nothing
    /// carries over between edits.
    /// </summary>
    private readonly SingleLineTextBuffer _editBuffer = new();
    /// <summary>
    /// Index into _document.Rows for the list view, paired with _scroll as the first row drawn.
    /// </summary>
    private int _selected;
    private int _scroll;
    /// <summary>
    /// _editing and _editingRow are set together and cleared together; the row is the target that
    /// ApplyEditLocked writes to.
    /// </summary>
    private bool _editing;
    private AnnotatedSettingsRow? _editingRow;
    /// <summary>
    /// Choice mode state: _choiceMatches is the filtered, ordered subset of the row's
    /// AllowedValues, and _choiceSelected indexes into that subset, not into AllowedValues.
    /// </summary>
    private bool _choosing;
    private AnnotatedSettingsRow? _choiceRow;
    private string _choiceQuery = "";
    private List<string> _choiceMatches = [];
    /// <summary>
    /// Ticked values for a multi-select row; the comparer is ordinal, so values that differ only in
    /// case count as distinct entries.
    /// </summary>
    private readonly HashSet<string> _checkedChoices = new(StringComparer.Ordinal);
    private int _choiceSelected;
    private int _choiceScroll;
    /// <summary>
    /// Non-null while a collection table is open; _gridRow and _gridColumn pick the highlighted
    /// cell and _gridScroll is the first table row drawn.
    /// </summary>
    private AnnotatedSettingsCollectionGrid? _grid;
    private int _gridRow;
    private int _gridColumn;
    private int _gridScroll;
    /// <summary>
    /// When false, the editor and query lines pass -1 as the cursor position.
    /// </summary>
    private bool _focused = true;
    /// <summary>
    /// Terminal height used to work out how many rows fit; it stays at 36 until a caller sets
    /// TerminalRows.
    /// </summary>
    private int _terminalRows = 36;
    /// <summary>
    /// One-line message under the title; text that starts with "Error:" is drawn in red by
    /// StatusText and RenderEditorLines.
    /// </summary>
    private string _status = "Enter edit/invoke · Ctrl+O insert · Ctrl+R remove · Esc back";
    /// <summary>
    /// Lines from the last Render and the width they were built for; a width of -1 means nothing
    /// valid is cached.
    /// </summary>
    private string[]? _cached;
    private int _cachedWidth = -1;

    public SettingsEditor(AnnotatedSettingsDocument document)
    {
        _document = document;
    }

    /// <summary>
    /// Values below 1 are stored as 1. Setting the same effective value returns early, so the cache
    /// is kept and Changed is not raised. Changed is raised only after the lock is released.
    /// </summary>
    public int TerminalRows
    {
        get { lock (_sync) return _terminalRows; }
        set
        {
            lock (_sync)
            {
                if (_terminalRows == Math.Max(1, value)) return;
                _terminalRows = Math.Max(1, value);
                InvalidateLocked();
            }
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Changing focus clears the cache so the cursor is drawn or hidden on the next Render, but it
    /// does not raise Changed.
    /// </summary>
    public bool Focused
    {
        get => _focused;
        set
        {
            lock (_sync)
            {
                if (_focused == value) return;
                _focused = value;
                InvalidateLocked();
            }
        }
    }

    /// <summary>
    /// Closed is raised only when the row list itself receives Esc or Ctrl+C; Changed follows every
    /// other input pass and every real TerminalRows change.
    /// </summary>
    public event Action? Closed;
    public event Action? Changed;

    public void Invalidate()
    {
        lock (_sync) InvalidateLocked();
    }

    /// <summary>
    /// Caller must hold _sync. Both fields are reset so the width check in Render can never match.
    /// </summary>
    private void InvalidateLocked()
    {
        _cachedWidth = -1;
        _cached = null;
    }

    /// <summary>
    /// The cache is keyed on width alone, so any state change must call InvalidateLocked or Render
    /// will return stale lines. On a miss it scrolls the selection into view, builds the body for
    /// the current mode, and wraps it in a FlatPanel. The body width is width minus 2; for example,
    /// width 80 gives inner 78, and width 1 still gives inner 1.
    /// </summary>
    public string[] Render(int width)
    {
        width = Math.Max(1, width);
        lock (_sync)
        {
            if (_cached != null && _cachedWidth == width) return _cached;
            int visibleRows = VisibleRowsLocked();
            EnsureSelectionVisibleLocked(visibleRows);
            int inner = Math.Max(1, width - 2);
            var lines = new List<string>();
            // The title follows the same mode order as the body below, so the two always describe
            // the same mode.
            string title = _choosing
                ? "Choose: " + _choiceRow?.DisplayName
                : _editing
                    ? "Edit: " + _editingRow?.DisplayName
                    : _grid != null
                        ? "Settings: " + _document.Title + ": " + _grid.Header.DisplayName
                        : "Settings: " + _document.Title;
            if (_choosing)
                RenderChoiceLines(lines, inner, visibleRows);
            else if (_editing)
                RenderEditorLines(lines);
            else if (_grid != null)
                RenderGrid(lines, inner, visibleRows);
            else
                RenderRows(lines, inner, visibleRows);

            var panel = new FlatPanel
            {
                Variant = FlatPanelVariant.Panel,
                Title = title,
                PaddingX = 1,
                PaddingY = 0
            };
            panel.Add(new StaticLines(lines));
            _cached = panel.Render(width);
            _cachedWidth = width;
            return _cached;
        }
    }

    /// <summary>
    /// Writes three header lines (status, description, blank) and then the window of rows from
    /// _scroll. The description is that of the selected row, or the group's when the row is
    /// missing. The name column is as wide as the widest visible name, clamped between 12 and
    /// max(12, (inner-2)/2). For example, with inner 80 the cap is 39, so names 5 and 20 wide give
    /// a column of 20, and only short names give 12.
    /// </summary>
    private void RenderRows(List<string> lines, int inner, int visibleRows)
    {
        IReadOnlyList<AnnotatedSettingsRow> rows = _document.Rows;
        // The bounds check covers a selection left past the end after rows were removed.
        string description = rows.Count > 0 && _selected < rows.Count
            ? rows[_selected].Description
            : _document.Group.Description;
        string status = rows.Count == 0 ? "No editable settings" : _status;
        lines.Add("\u001b[2m" + status + "\u001b[0m");
        if (!string.IsNullOrWhiteSpace(description))
            lines.Add("\u001b[2m" + SingleLine(description) + "\u001b[0m");
        else
            lines.Add("");
        lines.Add("");

        if (rows.Count == 0)
        {
            lines.Add("\u001b[2m(no editable settings)\u001b[0m");
            return;
        }

        int last = Math.Min(_scroll + visibleRows, rows.Count);
        int gutter = 2;
        // If _scroll points past the end, Skip yields nothing and DefaultIfEmpty(12) keeps Max
        // from throwing.
        int maxName = Math.Clamp(
            rows.Skip(_scroll).Take(Math.Max(1, last - _scroll)).Select(r => TextMeasure.VisibleWidth(RowName(r))).DefaultIfEmpty(12).Max(),
            12,
            Math.Max(12, (inner - gutter) / 2));
        for (int i = _scroll; i < last; i++)
        {
            var row = rows[i];
            string marker = i == _selected ? "\u001b[36;1m›\u001b[0m " : "  ";
            string name = TextMeasure.FitToWidth(RowName(row), maxName);
            int padding = Math.Max(0, maxName - TextMeasure.VisibleWidth(name));
            // Object collections show a hint that Enter opens them as a table, collection headers
            // are dimmed, and every other row is formatted by RenderValue.
            string value = row.IsObjectCollection
                ? "\u001b[2m" + row.ValueText + " · Enter open\u001b[0m"
                : row.IsCollectionHeader ? "\u001b[2m" + row.ValueText + "\u001b[0m" : RenderValue(row);
            string text = marker + name + new string(' ', padding) + "  " + value;
            lines.Add(text);
        }
    }

    /// <summary>
    /// Lays out a table with an index column, one fixed-width column per grid column, and a window
    /// of item rows from _gridScroll.
    /// </summary>
    private void RenderGrid(List<string> lines, int inner, int visibleRows)
    {
        var grid = _grid;
        if (grid == null) return;
        EnsureGridSelectionVisibleLocked(visibleRows);
        lines.Add(StatusText(_status));
        if (!string.IsNullOrWhiteSpace(grid.Header.Description))
            lines.Add("\u001b[2m" + SingleLine(grid.Header.Description) + "\u001b[0m");
        else
            lines.Add("");
        lines.Add("");

        if (grid.Columns.Count == 0)
        {
            lines.Add("\u001b[2m(no columns)\u001b[0m");
            return;
        }

        // The index column fits the largest "[n]" label, with a minimum of 3; 12 items give
        // "[11]", which is 4 wide.
        int index = Math.Max(3, $"[{Math.Max(0, grid.Rows.Count - 1)}]".Length);
        int gutter = 2;
        // Space left after the gutter, the index, two spaces and two separator spaces per column
        // is split evenly, with a minimum of 8. For example, inner 78 with 3 columns and index 4
        // gives (78-2-4-2-6)/3 = 21.
        int columnWidth = Math.Max(8, (inner - gutter - index - 2 - grid.Columns.Count * 2) / Math.Max(1, grid.Columns.Count));
        string header = new string(' ', gutter + index + 2)
            + string.Join("  ", grid.Columns.Select(c => TextMeasure.FitToWidth(c, columnWidth)));
        lines.Add("\u001b[1m" + header + "\u001b[0m");

        if (grid.Rows.Count == 0)
        {
            lines.Add("\u001b[2m(no items)\u001b[0m");
            return;
        }

        int last = Math.Min(_gridScroll + visibleRows, grid.Rows.Count);
        for (int i = _gridScroll; i < last; i++)
        {
            var row = grid.Rows[i];
            string marker = i == _gridRow ? "\u001b[36;1m›\u001b[0m " : "  ";
            string rowLabel = TextMeasure.FitToWidth($"[{i}]", index).PadRight(index);
            var cells = new List<string>();
            for (int c = 0; c < grid.Columns.Count; c++)
            {
                // A row may hold fewer cells than there are columns; missing cells are drawn
                // blank.
                var cell = c < row.Count ? row[c] : null;
                string text = TextMeasure.FitToWidth(cell?.ValueText ?? "", columnWidth);
                // The selected cell is padded to the full column width before inverse video is
                // applied, so the highlight spans the whole column.
                if (i == _gridRow && c == _gridColumn)
                    text = "\u001b[7m" + text.PadRight(columnWidth) + "\u001b[0m";
                cells.Add(text);
            }
            lines.Add(marker + rowLabel + "  " + string.Join("  ", cells));
        }
    }

    /// <summary>
    /// A secret row shows one asterisk per typed character, so the length is visible but the
    /// content is not.
    /// </summary>
    private void RenderEditorLines(List<string> lines)
    {
        var row = _editingRow;
        if (row == null) return;
        lines.Add("\u001b[2m" + SingleLine(row.Description) + "\u001b[0m");
        lines.Add("");
        lines.Add("");
        lines.Add("> " + ModalFrame.InsertCursor(row.IsSecret ? new string('*', _editBuffer.Text.Length) : _editBuffer.Text, _focused ? _editBuffer.Cursor : -1));
        lines.Add("");
        lines.Add("\u001b[2mEnter apply · Esc cancel\u001b[0m");
        if (!string.IsNullOrWhiteSpace(_status))
            lines.Add(_status.StartsWith("Error:", StringComparison.Ordinal) ? "\u001b[31m" + _status + "\u001b[0m" : "\u001b[2m" + _status + "\u001b[0m");
    }

    /// <summary>
    /// Shows the description, the query with its cursor at the end, a counts line, and a window of
    /// matching values. A non-empty _status replaces the counts line. "(current)" marks a
    /// case-insensitive match to the row's value, and only in single-select mode.
    /// </summary>
    private void RenderChoiceLines(List<string> lines, int inner, int visibleRows)
    {
        var row = _choiceRow;
        if (row == null) return;
        EnsureChoiceSelectionVisibleLocked(visibleRows);
        lines.Add("\u001b[2m" + SingleLine(row.Description) + "\u001b[0m");
        lines.Add("> " + ModalFrame.InsertCursor(_choiceQuery, _focused ? _choiceQuery.Length : -1));
        string counts = _choiceMatches.Count == 0
            ? "No choices match · Esc cancel"
            : row.IsMultiSelect
                ? $"{_choiceMatches.Count}/{row.AllowedValues.Count} choices · Space toggle · Enter apply · Esc cancel"
                : $"{_choiceMatches.Count}/{row.AllowedValues.Count} choices · Enter choose · Esc cancel";
        if (!string.IsNullOrWhiteSpace(_status))
            counts = _status;
        lines.Add(StatusText(counts));
        lines.Add("");

        if (_choiceMatches.Count == 0)
        {
            lines.Add("\u001b[2m(no choices)\u001b[0m");
            return;
        }

        int last = Math.Min(_choiceScroll + visibleRows, _choiceMatches.Count);
        int available = Math.Max(1, inner - 2);
        for (int i = _choiceScroll; i < last; i++)
        {
            string value = _choiceMatches[i];
            bool selected = i == _choiceSelected;
            bool current = string.Equals(value, row.ValueText, StringComparison.OrdinalIgnoreCase);
            string marker = selected ? "\u001b[36;1m›\u001b[0m " : "  ";
            string currentText = !row.IsMultiSelect && current ? "  \u001b[2m(current)\u001b[0m" : "";
            string checkbox = row.IsMultiSelect ? (_checkedChoices.Contains(value) ? "[x] " : "[ ] ") : "";
            lines.Add(marker + TextMeasure.FitToWidth(checkbox + value + currentText, available));
        }
    }

    /// <summary>
    /// Red for messages starting with "Error:" (ordinal, case-sensitive); everything else is
    /// dimmed.
    /// </summary>
    private static string StatusText(string status)
        => status.StartsWith("Error:", StringComparison.Ordinal) ? "\u001b[31m" + status + "\u001b[0m" : "\u001b[2m" + status + "\u001b[0m";

    /// <summary>
    /// Indentation comes from prefixing row.Indent spaces, which is also counted in the name column
    /// width.
    /// </summary>
    private static string RowName(AnnotatedSettingsRow row)
        => new string(' ', row.Indent) + row.DisplayName;

    /// <summary>
    /// The order of checks decides the look. Invocable rows win first, then editable multi-select
    /// rows, then editable rows with choices, then read-only rows, then any other non-editable row.
    /// For example, a row with allowed values but CanEdit false falls through to the dimmed forms.
    /// </summary>
    private static string RenderValue(AnnotatedSettingsRow row)
    {
        string text = row.ValueText;
        if (row.CanInvoke) return "\u001b[36m[Enter invoke]\u001b[0m";
        if (row.IsMultiSelect && row.CanEdit)
            return $"{row.SelectedValues.Count}/{row.AllowedValues.Count} selected  \u001b[2m(Enter choose)\u001b[0m";
        if (row.AllowedValues.Count > 0 && row.CanEdit)
            return $"{text}  \u001b[2m({row.AllowedValues.Count} choices)\u001b[0m";
        if (row.IsReadOnly) return "\u001b[2m" + text + "  (read only)\u001b[0m";
        if (!row.CanEdit) return "\u001b[2m" + text + "\u001b[0m";
        return text;
    }

    /// <summary>
    /// A single data string can hold several keys. AnsiInput.Read returns one token and reports the
    /// next index through i. The mode is checked again for each token, so a key that opens the
    /// editor sends the following tokens into it. Tokens after a close request are still handled.
    /// The cache is cleared once at the end, and Closed or Changed is raised after the lock is
    /// released.
    /// </summary>
    public void HandleInput(string data)
    {
        if (string.IsNullOrEmpty(data)) return;
        bool close = false;
        lock (_sync)
        {
            for (int i = 0; i < data.Length;)
            {
                var token = AnsiInput.Read(data, i, out i);
                if (_choosing)
                    HandleChoiceTokenLocked(token);
                else if (_editing)
                    HandleEditTokenLocked(token);
                else if (_grid != null)
                    HandleGridTokenLocked(token);
                else if (HandleNavigationTokenLocked(token))
                    close = true;
            }
            InvalidateLocked();
        }
        if (close) Closed?.Invoke();
        else Changed?.Invoke();
    }

    /// <summary>
    /// Returns true only for Esc and Ctrl+C, which the caller turns into Closed; every other key
    /// returns false.
    /// </summary>
    private bool HandleNavigationTokenLocked(AnsiInput.Token token)
    {
        switch (token.Key)
        {
            case AnsiInput.Key.Up: MoveLocked(-1); break;
            case AnsiInput.Key.Down: MoveLocked(1); break;
            // Home and End jump to the first and last row and scroll the view to match.
            case AnsiInput.Key.Home: _selected = 0; EnsureSelectionVisibleLocked(VisibleRowsLocked()); break;
            case AnsiInput.Key.End: _selected = Math.Max(0, _document.Rows.Count - 1); EnsureSelectionVisibleLocked(VisibleRowsLocked()); break;
            case AnsiInput.Key.PageUp: MoveLocked(-VisibleRowsLocked()); break;
            case AnsiInput.Key.PageDown: MoveLocked(VisibleRowsLocked()); break;
            case AnsiInput.Key.Enter: ActivateSelectedRowLocked(); break;
            case AnsiInput.Key.Escape: return true;
            case AnsiInput.Key.Control when token.Character == 'c': return true;
            case AnsiInput.Key.Control when token.Character == 'p': MoveLocked(-1); break;
            case AnsiInput.Key.Control when token.Character == 'n': MoveLocked(1); break;
            case AnsiInput.Key.Control when token.Character == 'o': InsertCollectionItemLocked(); break;
            case AnsiInput.Key.Control when token.Character == 'r': RemoveCollectionItemLocked(); break;
        }
        return false;
    }

    /// <summary>
    /// In the table, Home and End move between the first and last column and leave the row alone.
    /// Esc and Ctrl+C return to the row list instead of closing the editor.
    /// </summary>
    private void HandleGridTokenLocked(AnsiInput.Token token)
    {
        switch (token.Key)
        {
            case AnsiInput.Key.Up: MoveGridLocked(-1, 0); break;
            case AnsiInput.Key.Down: MoveGridLocked(1, 0); break;
            case AnsiInput.Key.Left: MoveGridLocked(0, -1); break;
            case AnsiInput.Key.Right: MoveGridLocked(0, 1); break;
            case AnsiInput.Key.Home: _gridColumn = 0; break;
            case AnsiInput.Key.End: _gridColumn = Math.Max(0, (_grid?.Columns.Count ?? 1) - 1); break;
            case AnsiInput.Key.PageUp: MoveGridLocked(-VisibleRowsLocked(), 0); break;
            case AnsiInput.Key.PageDown: MoveGridLocked(VisibleRowsLocked(), 0); break;
            case AnsiInput.Key.Enter: BeginEditGridCellLocked(); break;
            case AnsiInput.Key.Escape:
            case AnsiInput.Key.Control when token.Character == 'c':
                CloseGridLocked();
                break;
            case AnsiInput.Key.Control when token.Character == 'p': MoveGridLocked(-1, 0); break;
            case AnsiInput.Key.Control when token.Character == 'n': MoveGridLocked(1, 0); break;
            case AnsiInput.Key.Control when token.Character == 'o': InsertGridItemLocked(); break;
            case AnsiInput.Key.Control when token.Character == 'r': RemoveGridItemLocked(); break;
        }
    }

    /// <summary>
    /// Esc and Ctrl+C leave the document untouched and drop the typed text; only Enter writes
    /// through ApplyEditLocked.
    /// </summary>
    private void HandleEditTokenLocked(AnsiInput.Token token)
    {
        switch (token.Key)
        {
            case AnsiInput.Key.Character: _editBuffer.Insert(token.Character); break;
            case AnsiInput.Key.Backspace: _editBuffer.Backspace(); break;
            case AnsiInput.Key.Delete: _editBuffer.Delete(); break;
            case AnsiInput.Key.Left: _editBuffer.MoveLeft(); break;
            case AnsiInput.Key.Right: _editBuffer.MoveRight(); break;
            case AnsiInput.Key.Home: _editBuffer.MoveHome(); break;
            case AnsiInput.Key.End: _editBuffer.MoveEnd(); break;
            case AnsiInput.Key.Enter: ApplyEditLocked(); break;
            case AnsiInput.Key.Escape:
            case AnsiInput.Key.Control when token.Character == 'c':
                _editing = false;
                _editingRow = null;
                _status = "Edit cancelled";
                break;
        }
    }

    /// <summary>
    /// In multi-select mode Space toggles the highlighted value; anywhere else Space is added to
    /// the query like any other character. Delete clears the whole query instead of one character.
    /// </summary>
    private void HandleChoiceTokenLocked(AnsiInput.Token token)
    {
        switch (token.Key)
        {
            case AnsiInput.Key.Character:
                if (token.Character == ' ' && _choiceRow?.IsMultiSelect == true)
                {
                    if (_choiceMatches.Count > 0)
                    {
                        // _choiceSelected stays within _choiceMatches because
                        // RefilterChoicesLocked and MoveChoiceLocked clamp it, and the Count check
                        // rules out an empty list.
                        string value = _choiceMatches[_choiceSelected];
                        // HashSet.Add returns false when the value is already present, which turns
                        // this line into a toggle.
                        if (!_checkedChoices.Add(value)) _checkedChoices.Remove(value);
                        _status = "";
                    }
                }
                else
                {
                    _choiceQuery += token.Character;
                    _status = "";
                    RefilterChoicesLocked();
                }
                break;
            case AnsiInput.Key.Backspace:
                if (_choiceQuery.Length > 0)
                {
                    _choiceQuery = _choiceQuery[..^1];
                    _status = "";
                    RefilterChoicesLocked();
                }
                break;
            case AnsiInput.Key.Delete:
                _choiceQuery = "";
                _status = "";
                RefilterChoicesLocked();
                break;
            case AnsiInput.Key.Up: MoveChoiceLocked(-1); break;
            case AnsiInput.Key.Down: MoveChoiceLocked(1); break;
            case AnsiInput.Key.Home: _choiceSelected = 0; EnsureChoiceSelectionVisibleLocked(VisibleRowsLocked()); break;
            case AnsiInput.Key.End: _choiceSelected = Math.Max(0, _choiceMatches.Count - 1); EnsureChoiceSelectionVisibleLocked(VisibleRowsLocked()); break;
            case AnsiInput.Key.PageUp: MoveChoiceLocked(-VisibleRowsLocked()); break;
            case AnsiInput.Key.PageDown: MoveChoiceLocked(VisibleRowsLocked()); break;
            case AnsiInput.Key.Enter: ApplyChoiceLocked(); break;
            case AnsiInput.Key.Escape:
            case AnsiInput.Key.Control when token.Character == 'c':
                ResetChoiceLocked();
                _status = "Choice cancelled";
                break;
            case AnsiInput.Key.Control when token.Character == 'p': MoveChoiceLocked(-1); break;
            case AnsiInput.Key.Control when token.Character == 'n': MoveChoiceLocked(1); break;
        }
    }

    /// <summary>
    /// Enter on a row does one of three things, in this order: open an object collection as a
    /// table, invoke an action, or fall through to BeginEditLocked, which chooses between the
    /// choice list, the text editor and a status message.
    /// </summary>
    private void ActivateSelectedRowLocked()
    {
        if (_document.Rows.Count == 0) return;
        var row = _document.Rows[_selected];
        if (row.IsObjectCollection) { OpenGridLocked(row); return; }
        if (row.CanInvoke) { InvokeActionLocked(row); return; }
        BeginEditLocked(row);
    }

    private void BeginEditLocked()
    {
        if (_document.Rows.Count == 0) return;
        BeginEditLocked(_document.Rows[_selected]);
    }

    /// <summary>
    /// After a successful invoke, the row is found again by path, because its index in Rows may
    /// have moved.
    /// </summary>
    private void InvokeActionLocked(AnnotatedSettingsRow row)
    {
        string? error = _document.InvokeAction(row);
        if (error != null) { _status = "Error: " + error; return; }
        SelectPathLocked(row.Path);
        _status = "Invoked " + row.DisplayName;
    }

    /// <summary>
    /// Non-editable rows only get an explanatory status. Multi-select rows and rows with allowed
    /// values open the choice list, and all other rows open the text editor. A secret row starts
    /// with an empty buffer, so its stored value is never placed in the editor.
    /// </summary>
    private void BeginEditLocked(AnnotatedSettingsRow row)
    {
        if (!row.CanEdit)
        {
            _status = row.IsCollectionHeader
                ? "Select an item below this list to edit it."
                : row.CanInvoke ? "Press Enter to invoke this action." : "This setting is read only.";
            return;
        }
        if (row.IsMultiSelect || row.AllowedValues.Count > 0)
        {
            BeginChoiceLocked(row);
            return;
        }
        _editing = true;
        _editingRow = row;
        _editBuffer.SetText(row.IsSecret ? string.Empty : row.ValueText);
        _status = "";
    }

    /// <summary>
    /// The document reports the path of the new item, and the selection moves to it or to its first
    /// child row.
    /// </summary>
    private void InsertCollectionItemLocked()
    {
        if (_document.Rows.Count == 0) return;
        var row = _document.Rows[_selected];
        string? error = _document.InsertCollectionItem(row, out var path);
        if (error != null) { _status = "Error: " + error; return; }
        SelectPathLocked(path);
        _status = "Inserted " + path;
    }

    /// <summary>
    /// The path is read before the call so the status line can still name the removed item. The
    /// selection then moves to the fallback path the document returns.
    /// </summary>
    private void RemoveCollectionItemLocked()
    {
        if (_document.Rows.Count == 0) return;
        var row = _document.Rows[_selected];
        string removedPath = row.Path;
        string? error = _document.RemoveCollectionItem(row, out var fallback);
        if (error != null) { _status = "Error: " + error; return; }
        SelectPathLocked(fallback);
        _status = "Removed " + removedPath;
    }

    /// <summary>
    /// Takes the first row whose path equals the given one or starts with it plus ".". For example,
    /// "Items[2]" matches row "Items[2].Name" if no exact row comes earlier. When nothing matches,
    /// the old index is kept.
    /// </summary>
    private void SelectPathLocked(string path)
    {
        int index = _document.Rows.ToList().FindIndex(r => r.Path == path || r.Path.StartsWith(path + ".", StringComparison.Ordinal));
        if (index >= 0) _selected = index;
        EnsureSelectionVisibleLocked(VisibleRowsLocked());
    }

    /// <summary>
    /// The previous _gridRow and _gridColumn are clamped to the new table instead of reset. After
    /// CloseGridLocked they are both 0, so a table opened fresh starts at its top-left cell.
    /// </summary>
    private void OpenGridLocked(AnnotatedSettingsRow row)
    {
        _grid = _document.BuildCollectionGrid(row);
        if (_grid == null)
        {
            _status = "This collection cannot be shown as a table.";
            return;
        }
        _gridRow = Math.Clamp(_gridRow, 0, Math.Max(0, _grid.Rows.Count - 1));
        _gridColumn = Math.Clamp(_gridColumn, 0, Math.Max(0, _grid.Columns.Count - 1));
        _gridScroll = 0;
        _status = "Arrow keys move · Enter edit cell · Ctrl+O insert · Ctrl+R remove row · Esc back";
    }

    /// <summary>
    /// Resets the table position and restores the list view's help text.
    /// </summary>
    private void CloseGridLocked()
    {
        _grid = null;
        _gridRow = 0;
        _gridColumn = 0;
        _gridScroll = 0;
        _status = "Enter edit/invoke · Ctrl+O insert · Ctrl+R remove · Esc back";
    }

    /// <summary>
    /// Cells in the table are ordinary rows, so editing one goes through the same BeginEditLocked
    /// path as the list.
    /// </summary>
    private void BeginEditGridCellLocked()
    {
        var cell = SelectedGridCellLocked();
        if (cell == null) { _status = "This table cell is empty."; return; }
        BeginEditLocked(cell);
    }

    /// <summary>
    /// Passes null as the position when the table is empty, and otherwise the highlighted row
    /// index. After the table is rebuilt, the row index taken from the returned path is selected,
    /// or the last row when the path has no index.
    /// </summary>
    private void InsertGridItemLocked()
    {
        var grid = _grid;
        if (grid == null) return;
        int? selected = grid.Rows.Count == 0 ? null : _gridRow;
        string? error = _document.InsertCollectionItem(grid.Header, selected, out string path);
        if (error != null) { _status = "Error: " + error; return; }
        RefreshGridLocked(grid.Header.Path);
        _gridRow = ParseCollectionIndex(path) ?? Math.Max(0, (_grid?.Rows.Count ?? 1) - 1);
        _gridColumn = Math.Clamp(_gridColumn, 0, Math.Max(0, (_grid?.Columns.Count ?? 1) - 1));
        EnsureGridSelectionVisibleLocked(VisibleRowsLocked());
        _status = "Inserted " + path;
    }

    /// <summary>
    /// After removal, the selection goes to the index in the fallback path, or to the old index,
    /// clamped to the new row count. For example, removing [4] from 5 rows with no index in the
    /// fallback gives 4, which is clamped to 3.
    /// </summary>
    private void RemoveGridItemLocked()
    {
        var grid = _grid;
        if (grid == null || grid.Rows.Count == 0)
        {
            _status = "No row to remove.";
            return;
        }
        int selected = _gridRow;
        string? error = _document.RemoveCollectionItem(grid.Header, selected, out string fallback);
        if (error != null) { _status = "Error: " + error; return; }
        RefreshGridLocked(grid.Header.Path);
        _gridRow = Math.Clamp(ParseCollectionIndex(fallback) ?? selected, 0, Math.Max(0, (_grid?.Rows.Count ?? 1) - 1));
        _gridColumn = Math.Clamp(_gridColumn, 0, Math.Max(0, (_grid?.Columns.Count ?? 1) - 1));
        EnsureGridSelectionVisibleLocked(VisibleRowsLocked());
        _status = $"Removed [{selected}]";
    }

    /// <summary>
    /// Rebuilds the table from the document by the header's path; if the header can no longer be
    /// found, _grid becomes null and the view drops back to the row list.
    /// </summary>
    private void RefreshGridLocked(string headerPath)
    {
        var header = _document.FindRow(headerPath);
        _grid = header == null ? null : _document.BuildCollectionGrid(header);
    }

    /// <summary>
    /// Returns null for an empty table or a position outside the row's cells;
    /// BeginEditGridCellLocked reports that as an empty cell.
    /// </summary>
    private AnnotatedSettingsRow? SelectedGridCellLocked()
    {
        var grid = _grid;
        if (grid == null || _gridRow < 0 || _gridRow >= grid.Rows.Count) return null;
        var row = grid.Rows[_gridRow];
        if (_gridColumn < 0 || _gridColumn >= row.Count) return null;
        return row[_gridColumn];
    }

    /// <summary>
    /// Reads only the first bracket pair. "Steps[3].Name" gives 3, "A[1].B[2]" gives 1, and
    /// "Steps[]", "A[x]" and "Steps" give null.
    /// </summary>
    private static int? ParseCollectionIndex(string path)
    {
        int start = path.IndexOf('[');
        int end = start < 0 ? -1 : path.IndexOf(']', start + 1);
        if (start < 0 || end <= start + 1) return null;
        return int.TryParse(path[(start + 1)..end], out int index) ? index : null;
    }

    private void ApplyEditLocked()
    {
        if (_editingRow == null) return;
        ApplyValueLocked(_editingRow, _editBuffer.Text, exitEdit: true, exitChoice: false);
    }

    /// <summary>
    /// Multi-select saves the whole ticked set at once and then resets the choice state.
    /// Single-select applies the highlighted match, and Enter does nothing while no value matches.
    /// </summary>
    private void ApplyChoiceLocked()
    {
        if (_choiceRow == null) return;
        if (_choiceRow.IsMultiSelect)
        {
            var row = _choiceRow;
            string? multiError = _document.SetSelectedValues(row, _checkedChoices.ToList());
            if (multiError != null) { _status = "Error: " + multiError; return; }
            // Inside a table the table is rebuilt; otherwise the list selection is found again by
            // path.
            if (_grid != null) RefreshGridLocked(_grid.Header.Path);
            else SelectPathLocked(row.Path);
            ResetChoiceLocked();
            _status = "Saved " + row.Path;
            return;
        }
        if (_choiceMatches.Count > 0)
            ApplyValueLocked(_choiceRow, _choiceMatches[_choiceSelected], exitEdit: false, exitChoice: true);
    }

    /// <summary>
    /// On error the current mode stays open with a red status, so the input can be corrected and
    /// applied again. On success, a table is rebuilt and its row is taken from the index in the
    /// changed path; otherwise the list row with exactly that path is selected. The exit flags then
    /// close the editor or the choice list.
    /// </summary>
    private void ApplyValueLocked(AnnotatedSettingsRow row, string value, bool exitEdit, bool exitChoice)
    {
        string path = row.Path;
        string? error = _document.SetValue(row, value);
        if (error != null) { _status = "Error: " + error; return; }
        if (_grid != null)
        {
            RefreshGridLocked(_grid.Header.Path);
            int? changedIndex = ParseCollectionIndex(path);
            if (changedIndex != null)
                _gridRow = Math.Clamp(changedIndex.Value, 0, Math.Max(0, (_grid?.Rows.Count ?? 1) - 1));
            EnsureGridSelectionVisibleLocked(VisibleRowsLocked());
        }
        else
        {
            int index = _document.Rows.ToList().FindIndex(r => r.Path == path);
            if (index >= 0) _selected = index;
            EnsureSelectionVisibleLocked(VisibleRowsLocked());
        }
        if (exitEdit) { _editing = false; _editingRow = null; }
        if (exitChoice) ResetChoiceLocked();
        _status = "Saved " + path;
    }

    /// <summary>
    /// Starts with an empty query and every allowed value, ticks the row's current selections, and
    /// highlights the value equal to the row's ValueText, ignoring case.
    /// </summary>
    private void BeginChoiceLocked(AnnotatedSettingsRow row)
    {
        _choosing = true;
        _choiceRow = row;
        _choiceQuery = "";
        _status = "";
        _choiceSelected = 0;
        _choiceScroll = 0;
        _choiceMatches = row.AllowedValues.ToList();
        _checkedChoices.Clear();
        _checkedChoices.UnionWith(row.SelectedValues);
        int index = _choiceMatches.FindIndex(v => string.Equals(v, row.ValueText, StringComparison.OrdinalIgnoreCase));
        if (index >= 0) _choiceSelected = index;
        EnsureChoiceSelectionVisibleLocked(VisibleRowsLocked());
    }

    /// <summary>
    /// Moves by delta and clamps to the first or last row; page moves pass the visible row count.
    /// </summary>
    private void MoveLocked(int delta)
    {
        if (_document.Rows.Count == 0) return;
        _selected = Math.Clamp(_selected + delta, 0, _document.Rows.Count - 1);
        EnsureSelectionVisibleLocked(VisibleRowsLocked());
    }

    /// <summary>
    /// Row and column are clamped on their own; an empty dimension pins its index to 0.
    /// </summary>
    private void MoveGridLocked(int rowDelta, int columnDelta)
    {
        var grid = _grid;
        if (grid == null) return;
        if (grid.Rows.Count > 0)
            _gridRow = Math.Clamp(_gridRow + rowDelta, 0, grid.Rows.Count - 1);
        else
            _gridRow = 0;
        if (grid.Columns.Count > 0)
            _gridColumn = Math.Clamp(_gridColumn + columnDelta, 0, grid.Columns.Count - 1);
        else
            _gridColumn = 0;
        EnsureGridSelectionVisibleLocked(VisibleRowsLocked());
    }

    /// <summary>
    /// Clears every piece of choice state so the next BeginChoiceLocked starts clean.
    /// </summary>
    private void ResetChoiceLocked()
    {
        _choosing = false;
        _choiceRow = null;
        _choiceQuery = "";
        _choiceMatches.Clear();
        _checkedChoices.Clear();
        _choiceSelected = 0;
        _choiceScroll = 0;
    }

    private void MoveChoiceLocked(int delta)
    {
        if (_choiceMatches.Count == 0) return;
        _choiceSelected = Math.Clamp(_choiceSelected + delta, 0, _choiceMatches.Count - 1);
        EnsureChoiceSelectionVisibleLocked(VisibleRowsLocked());
    }

    /// <summary>
    /// The query is trimmed, and matches are ordered by ChoiceScore and then alphabetically,
    /// ignoring case. The selected index is kept as a number and only clamped, so after refiltering
    /// it may point at a different value. Scroll goes back to the top.
    /// </summary>
    private void RefilterChoicesLocked()
    {
        if (_choiceRow == null)
        {
            _choiceMatches.Clear();
            return;
        }
        string query = _choiceQuery.Trim();
        _choiceMatches = _choiceRow.AllowedValues
            .Where(v => ChoiceMatches(v, query))
            .OrderBy(v => ChoiceScore(v, query))
            .ThenBy(v => v, StringComparer.OrdinalIgnoreCase)
            .ToList();
        _choiceSelected = Math.Clamp(_choiceSelected, 0, Math.Max(0, _choiceMatches.Count - 1));
        _choiceScroll = 0;
    }

    /// <summary>
    /// The number of rows that fit is derived from the terminal height by ModalFrame; every page
    /// move and scroll check uses it.
    /// </summary>
    private int VisibleRowsLocked() => ModalFrame.VisibleRows(_terminalRows, 12);

    private void EnsureSelectionVisibleLocked(int visibleRows)
        => ModalFrame.EnsureSelectionVisible(_document.Rows.Count, visibleRows, ref _selected, ref _scroll);

    private void EnsureChoiceSelectionVisibleLocked(int visibleRows)
        => ModalFrame.EnsureSelectionVisible(_choiceMatches.Count, visibleRows, ref _choiceSelected, ref _choiceScroll);

    private void EnsureGridSelectionVisibleLocked(int visibleRows)
        => ModalFrame.EnsureSelectionVisible(_grid?.Rows.Count ?? 0, visibleRows, ref _gridRow, ref _gridScroll);

    /// <summary>
    /// A value matches when its score is below int.MaxValue.
    /// </summary>
    private static bool ChoiceMatches(string value, string query)
        => ChoiceScore(value, query) < int.MaxValue;

    /// <summary>
    /// Lower scores rank first. An empty query gives 100 to every value. An exact match scores 0, a
    /// prefix 10, and a substring 100 plus its offset. A subsequence scores 1000 plus the position
    /// just past the last matched character, and anything else scores int.MaxValue. For query "ab":
    /// "Abc" scores 10, "xab" scores 101, "axxb" scores 1004, and "ba" does not match.
    /// </summary>
    private static int ChoiceScore(string value, string query)
    {
        if (string.IsNullOrWhiteSpace(query)) return 100;
        value ??= "";
        if (string.Equals(value, query, StringComparison.OrdinalIgnoreCase)) return 0;
        if (value.StartsWith(query, StringComparison.OrdinalIgnoreCase)) return 10;
        int contains = value.IndexOf(query, StringComparison.OrdinalIgnoreCase);
        if (contains >= 0) return 100 + contains;

        int position = 0;
        foreach (char c in query)
        {
            int found = value.IndexOf(c.ToString(), position, StringComparison.OrdinalIgnoreCase);
            if (found < 0) return int.MaxValue;
            position = found + 1;
        }
        return 1000 + position;
    }

    /// <summary>
    /// Keeps multi-line descriptions on one terminal line; null becomes empty.
    /// </summary>
    private static string SingleLine(string value)
        => (value ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ');

    /// <summary>
    /// Char list with a cursor that always stays between 0 and the length; SetText puts the cursor
    /// at the end.
    /// </summary>
    private sealed class SingleLineTextBuffer
    {
        private readonly List<char> _chars = [];
        public string Text => new(_chars.ToArray());
        public int Cursor { get; private set; }
        public void SetText(string? text)
        {
            _chars.Clear();
            _chars.AddRange(text ?? string.Empty);
            Cursor = _chars.Count;
        }
        public void Insert(char c) { _chars.Insert(Cursor, c); Cursor++; }
        /// <summary>
        /// Backspace removes the character before the cursor and moves back; Delete removes the
        /// character at the cursor and leaves the cursor where it is.
        /// </summary>
        public void Backspace() { if (Cursor > 0) { _chars.RemoveAt(Cursor - 1); Cursor--; } }
        public void Delete() { if (Cursor < _chars.Count) _chars.RemoveAt(Cursor); }
        public void MoveLeft() => Cursor = Math.Max(0, Cursor - 1);
        public void MoveRight() => Cursor = Math.Min(_chars.Count, Cursor + 1);
        public void MoveHome() => Cursor = 0;
        public void MoveEnd() => Cursor = _chars.Count;
    }
}
