/*
 * Immutable Markdown tree that the FlowDocument builder walks: blocks nest through lists, list
 * items and quotes, and carry inline runs, and every value is fixed once through a primary
 * constructor.
 */
using System.Collections.Generic;

namespace AIPanel;

/// <summary>
/// Markdown block model rendered by the FlowDocument builder.
/// </summary>
public abstract class MdBlock { }
public sealed class MdHeading(int level, IReadOnlyList<MdInline> inlines) : MdBlock
{
    /// <summary>
    /// Level is not range-checked; the builder clamps it to 1–6 for font size.
    /// </summary>
    public int Level { get; } = level; public IReadOnlyList<MdInline> Inlines { get; } = inlines;
}
public sealed class MdParagraph(IReadOnlyList<MdInline> inlines) : MdBlock
{ public IReadOnlyList<MdInline> Inlines { get; } = inlines; }

public sealed class MdCodeBlock(string text, string language) : MdBlock
{
    public string Text { get; } = text;
    public string Language { get; } = language;
}

/// <summary>
/// A null IsChecked means a plain item; true or false swaps the bullet or number for a checked or
/// empty box.
/// </summary>
public sealed class MdListItem(IReadOnlyList<MdBlock> blocks, bool? isChecked = null)
{
    public IReadOnlyList<MdBlock> Blocks { get; } = blocks;
    public bool? IsChecked { get; } = isChecked;
}

/// <summary>
/// Start only matters when Ordered; values below 1 are numbered from 1.
/// </summary>
public sealed class MdList(bool ordered, int start, IReadOnlyList<MdListItem> items) : MdBlock
{ public bool Ordered { get; } = ordered; public int Start { get; } = start; public IReadOnlyList<MdListItem> Items { get; } = items; }

public sealed class MdBlockQuote(IReadOnlyList<MdBlock> blocks) : MdBlock
{ public IReadOnlyList<MdBlock> Blocks { get; } = blocks; }

public sealed class MdThematicBreak : MdBlock { }

public sealed class MdTableCell(IReadOnlyList<MdInline> inlines)
{ public IReadOnlyList<MdInline> Inlines { get; } = inlines; }

public sealed class MdTableRow(IReadOnlyList<MdTableCell> cells)
{ public IReadOnlyList<MdTableCell> Cells { get; } = cells; }

/// <summary>
/// The header's cell count sets the column count: shorter body rows get empty cells, and missing
/// alignments mean left.
/// </summary>
public sealed class MdTable(MdTableRow header, IReadOnlyList<MdColumnAlignment> alignments,
    IReadOnlyList<MdTableRow> rows) : MdBlock
{
    public MdTableRow Header { get; } = header;
    public IReadOnlyList<MdColumnAlignment> Alignments { get; } = alignments;
    public IReadOnlyList<MdTableRow> Rows { get; } = rows;
}
