/*
 * Builds the whole screen as one array: a scrolling slice of the history container's lines, a
 * status line, an optional modal, and the footer. Every public operation locks _sync, so
 * scrolling, selection and clicks can happen alongside rendering. Input methods only record intent
 * in fields (scroll offset, follow mode, anchor, a toggled panel, a component to reveal). Render
 * then resolves those fields in a fixed order: follow or anchor first, then toggle, then
 * scroll-into-view. LayoutHistory records where each child's lines start, and SelectPanel and
 * Click use those offsets from the most recent render.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OpenTap.Ai.Cli.Tui.Components;

/// <summary>Single scrolling transcript containing conversation stream and prompt.</summary>
public sealed class ConversationViewport : IComponent
{
    private readonly object _sync = new();
    private readonly Container _history;
    private readonly IComponent _footer;
    private readonly Func<int> _height;
    /// <summary>
    /// _top is the first visible history line, _pageSize the number of history rows on screen, and
    /// _total the history line count; all three come from the last render.
    /// </summary>
    private int _top, _pageSize = 1, _total;
    private bool _follow = true;
    private ICollapsiblePanel? _selected;
    /// <summary>
    /// Each history child with the index of its first line and its line count in the joined history
    /// lines.
    /// </summary>
    private List<(IComponent Child, int Start, int Count)> _layout = new();
    /// <summary>
    /// Children and their rendered arrays from the last layout, used to detect when the layout can
    /// be reused.
    /// </summary>
    private IComponent[] _layoutChildren = Array.Empty<IComponent>();
    private string[][] _layoutParts = Array.Empty<string[]>();
    private string[] _lines = Array.Empty<string>();
    private int _layoutWidth = -1;
    /// <summary>
    /// The child containing _top and the offset of _top inside it, so the view stays on the same
    /// content when lines above it change.
    /// </summary>
    private IComponent? _anchor;
    private int _anchorLine;
    private IComponent? _scrollIntoView;
    private ICollapsiblePanel? _toggledPanel;
    /// <summary>
    /// Screen row of the toggled panel's header before the toggle; Render puts the header back on
    /// this row.
    /// </summary>
    private int _toggledHeaderRow;

    /// <summary>Create a conversation viewport.</summary>
    public ConversationViewport(Container history, IComponent footer, Func<int> height)
    {
        _history = history;
        _footer = footer;
        _height = height;
    }

    /// <summary>Optional modal rendered between history and composer.</summary>
    public IComponent? Modal { get; set; }

    /// <summary>Whether the viewport tracks new content; checked across threads.</summary>
    public bool Following { get { lock (_sync) return _follow; } }

    /// <summary>Follow latest content and clear one-shot scroll requests.</summary>
    public void Reset()
    {
        lock (_sync)
        {
            _top = 0;
            _follow = true;
            if (_selected is not null)
                _selected.Selected = false;
            _selected = null;
            _anchor = null;
            _scrollIntoView = null;
            _toggledPanel = null;
            _layout = new();
            _layoutChildren = Array.Empty<IComponent>();
            _layoutParts = Array.Empty<string[]>();
            _lines = Array.Empty<string>();
            _layoutWidth = -1;
        }
    }

    /// <summary>Move the viewport through rendered lines.</summary>
    public void Scroll(int lines)
    {
        lock (_sync)
        {
            _scrollIntoView = null;
            _toggledPanel = null;
            // Example: with 100 lines and a page of 20, the maximum top is 80. Scrolling +5 from
            // 78 stops at 80 and turns follow mode back on.
            _top = Math.Clamp(_top + lines, 0, Math.Max(0, _total - _pageSize));
            _follow = _top >= Math.Max(0, _total - _pageSize);
            RememberAnchor();
        }
    }
    /// <summary>Page through rendered lines.</summary>
    public void Page(int direction) => Scroll(direction * Math.Max(1, _pageSize - 1));

    /// <summary>Return to latest content.</summary>
    public void Follow()
    {
        lock (_sync)
        {
            _follow = true;
            _anchor = null;
            _scrollIntoView = null;
            _toggledPanel = null;
        }
    }

    /// <summary>Ask the next render to reveal a component if possible.</summary>
    public void ScrollIntoView(IComponent component)
    {
        lock (_sync)
            _scrollIntoView = component;
    }

    /// <summary>Select previous or next panel; leaves viewport unchanged if there is none.</summary>
    public void SelectPanel(int direction)
    {
        lock (_sync)
        {
            var panels = _layout.Where(x => x.Child is ICollapsiblePanel).ToArray();
            if (panels.Length == 0)
                return;
            int currentIndex = Array.FindIndex(panels, x => x.Child == _selected);
            int index = currentIndex >= 0
                ? Math.Clamp(currentIndex + direction, 0, panels.Length - 1)
                : direction < 0
                    ? Array.FindLastIndex(panels, x => x.Start < _top + _pageSize)
                    : Array.FindIndex(panels, x => x.Start >= _top);
            if (index < 0)
                index = direction < 0 ? 0 : panels.Length - 1;
            _scrollIntoView = null;
            _toggledPanel = null;
            Select((ICollapsiblePanel)panels[index].Child);
            // Jumps the view to the panel's first line and leaves follow mode, although Render
            // turns it back on if this top is already the maximum.
            _top = panels[index].Start;
            _follow = false;
            RememberAnchor();
        }
    }

    /// <summary>Toggle selected panel, selecting last visible panel first when needed.</summary>
    public void ToggleSelected()
    {
        lock (_sync)
        {
            if (_selected is null)
                SelectPanel(-1);
            if (_selected is not null)
                Toggle(_selected);
        }
    }

    /// <summary>Toggle the header at a terminal row, selecting it first.</summary>
    public void Click(int row)
    {
        lock (_sync)
        {
            // The row is relative to the top of the history area; rows outside the page are
            // ignored.
            if (row < 0 || row >= _pageSize)
                return;
            // Matches the panel whose header rows, as reported by its last render, cover the
            // absolute line _top + row.
            var panel = _layout.FirstOrDefault(x => x.Child is ICollapsiblePanel p &&
                _top + row >= x.Start + p.HeaderRow && _top + row < x.Start + p.HeaderRow + p.HeaderRows).Child as ICollapsiblePanel;
            if (panel is null)
                return;
            Select(panel);
            Toggle(panel);
        }
    }

    private void Toggle(ICollapsiblePanel panel)
    {
        var entry = _layout.FirstOrDefault(x => x.Child == panel);
        _toggledHeaderRow = entry.Start + panel.HeaderRow - _top;
        _toggledPanel = panel;
        panel.Expanded = !panel.Expanded;
        _scrollIntoView = null;
    }

    private void Select(ICollapsiblePanel panel)
    {
        if (_selected is not null)
            _selected.Selected = false;
        _selected = panel;
        panel.Selected = true;
    }

    private void RememberAnchor()
    {
        // With an empty layout the default tuple gives a null anchor, and _anchorLine falls back
        // to _top.
        var entry = _layout.FirstOrDefault(x => x.Start <= _top && x.Start + x.Count > _top);
        _anchor = entry.Child;
        _anchorLine = _top - entry.Start;
    }

    /// <summary>Render conversation, in-flow prompt and overlays in one document.</summary>
    public string[] Render(int width)
    {
        lock (_sync)
        {
            int height = Math.Max(1, _height());
            string[] footer = _footer.Render(width);
            // Cap the message composer at half the height so it does not hide
            // the transcript.
            int footerLimit = Math.Max(1, height / 2);
            // Example: a height of 30 caps the footer at 15 rows. When cropped, it keeps the rows
            // around the cursor.
            footer = CropAtCursor(footer, footerLimit);
            if (Modal is IHeightAware modalHeight)
                modalHeight.TerminalRows = Math.Max(1, height - footer.Length - 1);
            string[] modal = Modal?.Render(width) ?? Array.Empty<string>();
            modal = CropAtCursor(modal, Math.Max(0, height - footer.Length - 1));
            bool status = height > footer.Length + modal.Length;
            // Example: height 30, a 5-row footer and no modal give a status line and a page of 24
            // rows.
            _pageSize = Math.Max(0, height - footer.Length - modal.Length - (status ? 1 : 0));
            string[] lines = LayoutHistory(width);
            _total = lines.Length;
            if (_follow)
                _top = Math.Max(0, _total - _pageSize);
            else
            {
                var anchor = _layout.FirstOrDefault(x => x.Child == _anchor);
                if (anchor.Child is not null)
                    _top = anchor.Start + Math.Min(_anchorLine, Math.Max(0, anchor.Count - 1));
                int maximum = Math.Max(0, _total - _pageSize);
                _top = Math.Clamp(_top, 0, maximum);
                // Reaching the bottom by any route turns follow mode back on.
                if (_top == maximum)
                    _follow = true;
            }
            if (_toggledPanel is not null && _pageSize > 0)
            {
                var entry = _layout.FirstOrDefault(x => x.Child == _toggledPanel);
                if (entry.Child is not null)
                {
                    _top = Math.Clamp(entry.Start + _toggledPanel.HeaderRow - _toggledHeaderRow,
                        0, Math.Max(0, _total - _pageSize));
                    _follow = _top == Math.Max(0, _total - _pageSize);
                }
                _toggledPanel = null;
            }
            if (_scrollIntoView is not null && _pageSize > 0)
            {
                var entry = _layout.FirstOrDefault(x => x.Child == _scrollIntoView);
                _scrollIntoView = null;
                if (entry.Child is not null && entry.Count > 0)
                {
                    // If the whole block cannot fit, reveal its start first.
                    // If it can fit, reveal the complete block.
                    int visibleLines = Math.Min(entry.Count, _pageSize);
                    // Example: page 20, entry at 100 with 5 lines and top 50 clamps to [85, 100],
                    // giving 85, so the block sits at the bottom. An entry of 30 lines gives the
                    // range [100, 100], so its start is shown.
                    _top = Math.Clamp(_top, Math.Max(0, entry.Start + visibleLines - _pageSize), entry.Start);
                    int maximum = Math.Max(0, _total - _pageSize);
                    _top = Math.Min(_top, maximum);
                    _follow = _top == maximum;
                }
            }
            RememberAnchor();
            var visible = lines.AsSpan(Math.Min(_top, _total), Math.Min(_pageSize, _total - Math.Min(_top, _total))).ToArray().ToList();
            // Blank rows pad the page so that the status line, modal and footer stay on the bottom
            // rows.
            while (visible.Count < _pageSize)
                visible.Add("");
            if (status)
            {
                string background = _follow
                    ? "Live · /keys for scroll & fold shortcuts"
                    : $"History {_top + 1}–{Math.Min(_total, _top + _pageSize)}/{_total} · /keys for shortcuts";
                visible.Add("\x1b[2m" + TextMeasure.TruncateToWidth(background, width) + "\x1b[0m");
            }
            visible.AddRange(modal);
            visible.AddRange(footer);
            return visible.ToArray();
        }
    }

    private string[] LayoutHistory(int width)
    {
        var children = _history.Children;
        var parts = new string[children.Count][];
        // The previous lines are reused only if the width, the child count, every child and every
        // returned array reference are the same as last time. Every child is still rendered to
        // perform this check.
        bool cached = width == _layoutWidth && children.Count == _layoutChildren.Length;
        for (int index = 0; index < parts.Length; index++)
        {
            parts[index] = children[index].Render(width);
            cached = cached && children[index] == _layoutChildren[index] && parts[index] == _layoutParts[index];
        }
        if (cached)
            return _lines;
        var layout = new List<(IComponent Child, int Start, int Count)>(parts.Length);
        var lines = new string[parts.Sum(x => x.Length)];
        int start = 0;
        for (int index = 0; index < parts.Length; index++)
        {
            // Example: children of 3, 5 and 2 lines start at 0, 3 and 8, for 10 lines in total.
            layout.Add((children[index], start, parts[index].Length));
            parts[index].CopyTo(lines, start);
            start += parts[index].Length;
        }
        _layout = layout;
        _layoutChildren = children.ToArray();
        _layoutParts = parts;
        _layoutWidth = width;
        return _lines = lines;
    }

    private static string[] CropAtCursor(string[] lines, int limit)
    {
        if (lines.Length <= limit)
            return lines;
        if (limit <= 0)
            return Array.Empty<string>();
        // Preserve a cursor-bearing input row.
        int cursorLine = Array.FindIndex(lines, line => line.Contains("\u001b_otai:c\u0007", StringComparison.Ordinal));
        int top = cursorLine < 0 ? 0 : Math.Clamp(cursorLine - limit + 1, 0, lines.Length - limit);
        return lines.Skip(top).Take(limit).ToArray();
    }

    /// <summary>Invalidate all components and their cached renders.</summary>
    public void Invalidate()
    {
        lock (_sync)
        {
            // Setting the width to -1 forces LayoutHistory to rebuild the offsets on the next
            // render.
            _layoutWidth = -1;
            _history.Invalidate();
            _footer.Invalidate();
            Modal?.Invalidate();
        }
    }
}
