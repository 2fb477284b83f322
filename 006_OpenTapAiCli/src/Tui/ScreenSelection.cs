/*
 * Tracks a mouse selection over a snapshot of rendered screen lines, from the press point to the
 * latest point passed to Move. Range turns the two points into a column span for each row, ordered
 * by row and then by column. Cells walks the visible grapheme clusters of a line with their column
 * extents. Text copies the clusters that fall in the span, and Render repaints them highlighted. A
 * cell that straddles the edge of the span counts as selected.
 */
using System.Globalization;
using System.Text;

namespace OpenTap.Ai.Cli.Tui;

internal sealed class ScreenSelection
{
    private readonly int _width;
    private readonly (int Row, int Column) _start;
    private (int Row, int Column) _end;

    public ScreenSelection(string[] lines, int width, int column, int row)
    {
        _width = width;
        _start = (row, column);
        _end = (row, column);
        Pressed = true;
        Lines = lines;
    }

    public bool Dragged { get; private set; }
    public bool Pressed { get; set; }

    public string[] Lines { get; }

    public void Move(int column, int row)
    {
        // Clamping keeps the end point inside the snapshot. Dragged turns true once the end
        // differs from the press point, and it stays true even if the pointer moves back.
        _end = (Math.Clamp(row, 0, Lines.Length - 1), Math.Clamp(column, 0, _width - 1));
        Dragged |= _end.Row != _start.Row || _end.Column != _start.Column;
    }

    private (int Start, int End) Range(int row)
    {
        var start = _start.CompareTo(_end) > 0 ? _end : _start;
        var end = _start.CompareTo(_end) > 0 ? _start : _end;
        if (row < start.Row || row > end.Row)
            return (0, 0);
        // The span is half-open. For example, a drag from (2,5) back to (0,3) is normalised to
        // start (0,3) and end (2,5). That gives row 0 the span (3, width), row 1 (0, width) and
        // row 2 (0, 6). Rows outside the selection get (0, 0).
        return (row == start.Row ? start.Column : 0, row == end.Row ? end.Column + 1 : _width);
    }

    private static IEnumerable<(string Text, int Start, int End)> Cells(string line)
    {
        // ANSI codes are stripped first, so columns count only visible text, and a double-width
        // character covers two columns.
        var elements = StringInfo.GetTextElementEnumerator(TextMeasure.StripAnsi(line));
        var column = 0;
        while (elements.MoveNext())
        {
            var text = elements.GetTextElement();
            var end = column + TextMeasure.VisibleWidth(text);
            yield return (text, column, end);
            column = end;
        }
    }

    public string Text()
    {
        var lines = new List<string>();
        for (var row = 0; row < Lines.Length; row++)
        {
            var (start, end) = Range(row);
            if (end <= start)
                continue;
            lines.Add(string.Concat(Cells(Lines[row]).Where(cell => cell.End > start && cell.Start < end).Select(cell => cell.Text)).TrimEnd());
        }
        return string.Join('\n', lines);
    }

    public string[] Render()
    {
        // A plain click with no drag returns the same array unchanged.
        if (!Dragged)
            return Lines;
        return Lines.Select((line, row) =>
        {
            var (start, end) = Range(row);
            if (end <= start)
                return line;
            // Selected rows are rebuilt from the stripped text, so they lose their original
            // colours. Black-on-white is switched on and off only where the selection starts and
            // ends.
            var output = new StringBuilder("\x1b[0m");
            var selected = false;
            foreach (var cell in Cells(line))
            {
                var next = cell.End > start && cell.Start < end;
                if (next != selected)
                    output.Append(next ? "\x1b[30;47m" : "\x1b[0m");
                selected = next;
                output.Append(cell.Text);
            }
            output.Append("\x1b[0m");
            return output.ToString();
        }).ToArray();
    }
}
