/*
 * Renders headers and rows as a table with rounded box-drawing borders, and columns share the
 * width. Cell text is escaped, converted to ANSI and has tabs expanded once in the constructor.
 * Render measures each column's widest line, then hands out the space left after borders and
 * padding one column at a time, until each column reaches that width or the space runs out. Cells
 * wrap onto extra lines. Below five columns of width per header, it switches to a stacked layout
 * of "Header: value" lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OpenTap.Ai.Cli.Tui;

namespace OpenTap.Ai.Cli.Tui.Components;

/// <summary>A small rounded terminal table with cell wrapping and narrow-width stacking.</summary>
public sealed class TextTable : IComponent
{
	private readonly string[] _headers;
	private readonly string[][] _rows;
	public TextTable(IEnumerable<string> headers, IEnumerable<IEnumerable<string>> rows)
	{
		_headers = headers.Select(Clean).ToArray();
		_rows = rows.Select(row => row.Select(Clean).ToArray()).ToArray();
	}

	private static string Clean(string text)
	{
		string value = TerminalMarkup.ToAnsi(TerminalMarkup.Escape(text));
		return TextMeasure.ExpandTabs(value);
	}
	public string[] Render(int width)
	{
		width = Math.Max(1, width);
		int count = _headers.Length;
		if (count == 0) return Array.Empty<string>();
		// Each column needs 3 columns of border and padding plus 2 of content, plus one closing
		// border; e.g. 3 headers need width 16 or more for the boxed layout.
		if (width < count * 5 + 1) return RenderStacked(width);
		// A column's natural width is the widest line among its header and cells, and at least 2.
		var widths = Enumerable.Range(0, count).Select(c => Math.Max(2, _rows.Select(row => Cell(row, c)).Append(_headers[c]).SelectMany(text => text.Split('\n')).Max(TextMeasure.VisibleWidth))).ToArray();

		// E.g. 3 columns at width 40 leave 40 - 10 = 30 columns for content.
		int available = width - (3 * count + 1);
		var targetWidths = new int[count];
		// Round-robin allotment: natural widths 4 and 20 with 12 available give 1,1 … 4,4, then
		// the last 4 go to the second column, ending at 4 and 8.
		while (available > 0)
		{
			bool changed = false;
			for (int column = 0; column < count && available > 0; column++)
			{
				if (targetWidths[column] >= widths[column]) continue;
				targetWidths[column]++;
				available--;
				changed = true;
			}
			if (!changed) break;
		}
		// The fit check above leaves at least 2 per column, so every column gets 2 or its natural
		// width.
		widths = targetWidths;

		var output = new List<string> { Border('╭', '┬', '╮') };
		AddRow(_headers, true);
		output.Add(Border('├', '┼', '┤'));
		foreach (var row in _rows) AddRow(row, false);
		output.Add(Border('╰', '┴', '╯'));
		return output.ToArray();

		// Each segment is the column width plus 2 for the spaces padding the cell on both sides.
		string Border(char left, char joint, char right) => $"\x1b[2m{left}{string.Join(joint, widths.Select(w => new string('─', w + 2)))}{right}\x1b[0m";

		void AddRow(string[] row, bool header)
		{
			var cells = Enumerable.Range(0, count).Select(c => TextMeasure.WrapTextWithAnsi(Cell(row, c), widths[c])).ToArray();
			// A row is as tall as its most-wrapped cell; shorter cells get empty text on the extra
			// lines.
			for (int line = 0; line < cells.Max(cell => cell.Count); line++)
			{
				var values = Enumerable.Range(0, count).Select(c =>
				{
					string value = TextMeasure.FitToWidth(line < cells[c].Count ? cells[c][line] : "", widths[c]);
					return header ? $"\x1b[1m{value}\x1b[0m" : value;
				});
				output.Add("\x1b[2m│\x1b[0m " + string.Join(" \x1b[2m│\x1b[0m ", values) + " \x1b[2m│\x1b[0m");
			}
		}
	}

	private string[] RenderStacked(int width)
	{
		var output = new List<string>();
		// With no rows, the stacked layout lists only the bold headers.
		if (_rows.Length == 0)
			foreach (string header in _headers) Add("\x1b[1m" + header + "\x1b[0m");
		for (int r = 0; r < _rows.Length; r++)
		{
			if (r > 0) output.Add("");
			for (int c = 0; c < _headers.Length; c++)
				Add("\x1b[1m" + _headers[c] + ":\x1b[0m " + Cell(_rows[r], c));
		}
		return output.ToArray();

		// Wrapped lines are truncated as well, so no line in the stacked output exceeds the width.
		void Add(string text) => output.AddRange(TextMeasure.WrapTextWithAnsi(text, width)
			.Select(line => TextMeasure.TruncateToWidth(line, width, true, true)));
	}

	/// <summary>
	/// Rows shorter than the header list render their missing cells as empty text.
	/// </summary>
	private static string Cell(string[] row, int column) => column < row.Length ? row[column] : "";
	public void Invalidate()
	{
	}
}
