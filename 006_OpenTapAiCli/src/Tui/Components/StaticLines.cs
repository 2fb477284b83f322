/*
 * Holds a fixed set of lines, with tabs expanded when they are set, and renders one row per source
 * line, truncating any line wider than the width.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OpenTap.Ai.Cli.Tui;

namespace OpenTap.Ai.Cli.Tui.Components;

public class StaticLines : IComponent
{
    private string[] _lines;
    public StaticLines(params string[] lines)
    {
        // A null params array is treated as no lines.
        _lines = (lines ?? Array.Empty<string>()).Select(TextMeasure.ExpandTabs).ToArray();
    }

    public StaticLines(IEnumerable<string> lines)
    {
        _lines = lines.Select(TextMeasure.ExpandTabs).ToArray();
    }

    public void Set(IEnumerable<string> lines)
    {
        _lines = lines.Select(TextMeasure.ExpandTabs).ToArray();
    }

    public void Invalidate() { }

    public string[] Render(int width)
    {
        // Width is clamped to at least 1 so truncation always has room.
        width = Math.Max(1, width);
        // When nothing overflows, the stored array itself is returned and no copy is made;
        // otherwise a new array is built.
        bool overflow = _lines.Any(l => TextMeasure.VisibleWidth(l) > width);
        if (!overflow)
            return _lines;

        // Lines that are too wide are truncated, not wrapped, so each source line stays one row.
        var output = new string[_lines.Length];
        for (int i = 0; i < _lines.Length; i++)
            output[i] = TextMeasure.VisibleWidth(_lines[i]) > width ? TextMeasure.TruncateToWidth(_lines[i], width, true, true) : _lines[i];
        return output;
    }
}
