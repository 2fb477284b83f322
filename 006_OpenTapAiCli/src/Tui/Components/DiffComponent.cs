/*
 * Shows the difference between two texts, either as side-by-side columns joined by a separator or
 * as a single unified column, and caches the output per width. DiffRenderer decides from the width
 * which form to use and produces the lines of each column. CombineColumns pairs the column lines
 * row by row, padding each to its width.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OpenTap.Ai.Cli.Tui.Components;

/// <summary>Two-column or compact-unified diff rendering for the chat stream.</summary>
public class DiffComponent : IComponent
{
    private readonly string _old;
    private readonly string _new;
    private readonly string? _filePath;
    private readonly int _contextLines;
    private readonly int _startLine;
    private int _cachedWidth;
    private string[]? _cached;

    /// <summary>Create a diff component.</summary>
    public DiffComponent(string oldText, string newText, string? filePath = null,
        int contextLines = 3, int startLine = 1)
    {
        _old = oldText;
        _new = newText;
        _filePath = filePath;
        _contextLines = contextLines;
        _startLine = startLine;
        _cachedWidth = -1;
    }
    /// <inheritdoc />
    public void Invalidate() { _cachedWidth = -1; _cached = null; }

    /// <inheritdoc />
    public virtual string[] Render(int width)
    {
        width = Math.Max(1, width);
        if (_cached != null && _cachedWidth == width) return _cached;

        bool wide = DiffRenderer.PrefersSideBySide(width);
        // Three columns go to the " │ " separator. Example: width 83 leaves 80, split into 40 on
        // each side, so a combined row is 40 + 3 + 40 = 83 columns wide.
        int sepWidth = Math.Max(2, width - 3);
        // In unified mode the single column uses the full width and the right column has no width.
        int colWidth = wide ? sepWidth / 2 : width;
        int rightWidth = wide ? sepWidth - colWidth : 0;
        var body = DiffRenderer.RenderBody(_old, _new, colWidth, rightWidth, wide,
            _filePath, _contextLines, _startLine);
        if (body.IsEmpty)
            _cached = Array.Empty<string>();
        else if (!body.TwoColumn)
            _cached = body.Old;
        else
        _cached = CombineColumns(body.Old, body.New, colWidth, rightWidth).ToArray();
        _cachedWidth = width;
        return _cached;
    }

    private static IEnumerable<string> CombineColumns(IReadOnlyList<string> left,
        IReadOnlyList<string> right, int leftWidth, int rightWidth)
    {
        // The longer side sets the row count, and missing rows on the shorter side become empty
        // cells padded to that side's width.
        int rows = Math.Max(left.Count, right.Count);
        for (int i = 0; i < rows; i++)
        {
            string l = i < left.Count ? left[i] : "";
            string r = i < right.Count ? right[i] : "";
            yield return TextMeasure.FitToWidth(l, leftWidth) + " │ " + TextMeasure.FitToWidth(r, rightWidth);
        }
    }
}
