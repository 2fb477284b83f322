using System.Collections.Generic;
using System.Text;

namespace AIPanel;

/// <summary>
/// Pure policy for Markdown tables: column sizing weights and soft
/// wrap opportunities for very long unbreakable tokens (file paths,
/// GUIDs, URLs). Kept free of visual types so the rules are
/// unit-testable independently of WPF.
/// </summary>
public static class MarkdownTableLayout
{
    public const double MinColumnWeight = 4;
    public const double MaxColumnWeight = 44;
    public const int LongTokenThreshold = 24;
    /// <summary>
    /// Inserted after <see cref="BreakAfterChars"/> occurrences plus a
    /// hard cap so a single unbroken run can't exceed typical WPF
    /// text-metrics widths.
    /// </summary>
    public const int HardBreakStride = 16;

    public const char SoftBreak = '\u200B'; // zero-width space

    // Characters where a break reads naturally and lets WPF wrap
    // instead of measuring a single mega-glyph run.
    private const string BreakAfterChars = "/\\_-.,:;?&=|+@";

    /// <summary>
    /// Per-column width weights proportional to longest plain-text
    /// content (header + body). Weights are clamped so a single huge
    /// column can't starve siblings.
    /// </summary>
    public static IReadOnlyList<double> MeasureColumnWeights(MdTable table)
    {
        var weights = new List<double>();
        if (table?.Header?.Cells == null) return weights;

        // Column count comes from the header only; body cells past it are ignored.
        int columns = table.Header.Cells.Count;
        for (int c = 0; c < columns; c++)
        {
            // Header text counts toward the width, so a short-bodied column with a long title is
            // not squeezed.
            int longest = PlainTextLength(CellAt(table.Header, c));
            if (table.Rows != null)
                foreach (var row in table.Rows)
                    longest = System.Math.Max(longest, PlainTextLength(CellAt(row, c)));

            // Clamps each column to the range 4 to 44, so an empty column still gets weight 4 and
            // a 300-character path counts only as 44.
            weights.Add(System.Math.Clamp(longest, MinColumnWeight, MaxColumnWeight));
        }
        return weights;
    }

    /// <summary>
    /// Returns text with zero-width spaces inserted after break-friendly
    /// characters on segments longer than <see cref="LongTokenThreshold"/>.
    /// Short segments are returned untouched so prose reads normally.
    /// </summary>
    public static string AddSoftWrapOpportunities(string text)
    {
        // Cheap pre-scan: text without any run of 24 or more non-whitespace characters is returned
        // as the same instance, with no copy.
        if (string.IsNullOrEmpty(text) || !HasLongToken(text))
            return text;

        var sb = new System.Text.StringBuilder(text.Length + 8);
        int tokenLen = 0;
        int tokenStart = 0;
        // Runs one step past the end so the final token is flushed by the same path as tokens
        // ending at whitespace.
        for (int i = 0; i <= text.Length; i++)
        {
            bool atEnd = i == text.Length;
            bool isWs = !atEnd && char.IsWhiteSpace(text[i]);

            if (atEnd || isWs)
            {
                // Flush current token [tokenStart, i)
                if (tokenLen > 0)
                    AppendToken(sb, text, tokenStart, i);
                if (!atEnd)
                    sb.Append(text[i]);
                tokenLen = 0;
                tokenStart = i + 1;
                continue;
            }

            tokenLen++;
        }
        return sb.ToString();
    }

    private static void AppendToken(System.Text.StringBuilder sb, string text, int start, int end)
    {
        int len = end - start;
        // Tokens shorter than the threshold are copied unchanged; only a token of 24 or more
        // characters gets break points.
        if (len < LongTokenThreshold)
        {
            sb.Append(text, start, len);
            return;
        }

        int sinceBreak = 0;
        for (int k = start; k < end; k++)
        {
            char ch = text[k];
            sb.Append(ch);
            sinceBreak++;

            // The last two characters of a token never get a break after them, so a wrap point is
            // never placed just before a token's end and a final break is never appended.
            bool last = k >= end - 2;
            if (last) continue;

            if (BreakAfterChars.IndexOf(ch) >= 0)
            {
                sb.Append(SoftBreak);
                sinceBreak = 0;
            }
            else if (sinceBreak >= HardBreakStride)
            {
                sb.Append(SoftBreak);
                sinceBreak = 0;
            }
        }
    }

    private static bool HasLongToken(string text)
    {
        int run = 0;
        foreach (char c in text)
        {
            if (char.IsWhiteSpace(c))
            {
                run = 0;
                continue;
            }
            if (++run >= LongTokenThreshold)
                return true;
        }
        return false;
    }

    private static MdTableCell CellAt(MdTableRow row, int column)
    {
        // Rows with fewer cells than the header count as empty for the missing columns instead of
        // throwing.
        if (row?.Cells == null || column >= row.Cells.Count)
            return null;
        return row.Cells[column];
    }

    private static int PlainTextLength(MdTableCell cell)
        => cell == null ? 0 : PlainTextLength(cell.Inlines);

    /// <summary>
    /// Counts only visible characters; link URLs and line breaks add nothing, and unknown inline
    /// kinds count as zero.
    /// </summary>
    private static int PlainTextLength(IReadOnlyList<MdInline> inlines)
    {
        if (inlines == null) return 0;
        int total = 0;
        foreach (var inline in inlines)
        {
            switch (inline)
            {
                case MdText t:
                    total += t.Value?.Length ?? 0;
                    break;
                case MdCode c:
                    total += c.Value?.Length ?? 0;
                    break;
                case MdBold b:
                    total += PlainTextLength(b.Inlines);
                    break;
                case MdItalic i:
                    total += PlainTextLength(i.Inlines);
                    break;
                case MdStrikethrough s:
                    total += PlainTextLength(s.Inlines);
                    break;
                case MdLink l:
                    total += PlainTextLength(l.Inlines);
                    break;
            }
        }
        return total;
    }
}
