/*
 * Turns an old and a new text into terminal markup that shows their line differences, either as
 * one unified column or as paired left and right columns. RenderBody runs the steps in order.
 * SplitLines normalises both texts, and ComputeDiff aligns them with a longest-common-subsequence
 * table. BuildHunks keeps the changed lines plus their context and folds the rest into skip
 * markers. Then BuildUnifiedRows or EnumerateCells turn the hunks into markup rows, and RenderRows
 * lays each row out through TerminalMarkup. Highlighted builds every code cell: it applies syntax
 * colours looked up by line text from BuildSyntaxMap, tints added and removed lines, and fits each
 * cell to a width.
 */
using System.Text;
using OpenTap.Ai.Cli.Tui;

namespace OpenTap.Ai.Cli;

/// <summary>
/// Renders a line diff between two text strings with syntax highlighting,
/// producing markup rows that are laid out through
/// <see cref="TerminalMarkup"/> at the requested column widths.
/// </summary>
public static class DiffRenderer
{
    /// <summary>
    /// Holds the laid-out terminal lines for each column; in unified mode every line is in Old, New
    /// is empty and TwoColumn is false.
    /// </summary>
    public readonly record struct DiffBody(string[] Old, string[] New, bool TwoColumn)
    {
        public bool IsEmpty => Old.Length == 0 && New.Length == 0;
        /// <summary>
        /// Returned by RenderBody when the two texts have no differing lines.
        /// </summary>
        public static DiffBody Empty { get; } = new([], [], false);
    }

    /// <summary>
    /// Visible columns reserved before the code in each side-by-side cell: five for the
    /// right-aligned signed number, plus one space.
    /// </summary>
    const int GutterWidth = 6;

    // High-contrast bg tints that read clearly against each theme's
    // background — calm dark green / dark red on near-black, and pale
    // mint / pale rose on white. Hand-picked hex rather than mixing
    // status colours, so neither side has to fight the body fg.
    const string AddedBgDark = "#16261c";
    const string RemovedBgDark = "#2a1b1d";
    const string AddedBgLight = "#d6f0dc";
    const string RemovedBgLight = "#f6d8da";

    /// <summary>
    /// Read on every call, so a theme switch takes effect on the next render.
    /// </summary>
    static string AddedBg => TerminalTheme.IsDark ? AddedBgDark : AddedBgLight;
    static string RemovedBg => TerminalTheme.IsDark ? RemovedBgDark : RemovedBgLight;

    public static DiffBody RenderBody(string oldText, string newText,
        int leftWidth, int rightWidth, bool twoColumn,
        string? filePath = null, int contextLines = 3, int startLine = 1)
    {
        var oldLines = SplitLines(oldText);
        var newLines = SplitLines(newText);
        var diff = ComputeDiff(oldLines, newLines, startLine);
        var hunks = BuildHunks(diff, contextLines);
        // No changed lines means no hunks, and returning here also skips the highlighting work.
        if (hunks.Count == 0)
            return DiffBody.Empty;

        // Built once for both texts, so any row from either side can look up its highlighting by
        // its text.
        var syntax = BuildSyntaxMap(oldText, newText, filePath);

        if (!twoColumn)
        {
            // Unified rows are laid out only at leftWidth; rightWidth is not used in this mode.
            var rows = BuildUnifiedRows(hunks, syntax);
            return new DiffBody(RenderRows(rows, leftWidth), [], false);
        }

        // Inner code width = column width minus the gutter.
        var codeWidth = Math.Max(4, leftWidth - 6);
        var left = new List<string>();
        var right = new List<string>();
        // Each pair is laid out on its own at its column's width. Highlighted has already fitted
        // each code cell to codeWidth plus the 6-column gutter, which equals leftWidth whenever
        // leftWidth is at least 10.
        foreach (var (lRow, rRow) in EnumerateCells(hunks, codeWidth, syntax))
        {
            left.AddRange(RenderRows([lRow], leftWidth));
            right.AddRange(RenderRows([rRow], rightWidth));
        }
        return new DiffBody(left.ToArray(), right.ToArray(), true);
    }

    /// <summary>Whether the available width can fit the side-by-side layout.</summary>
    public static bool PrefersSideBySide(int width) => width >= 80;

    /// <summary>
    /// Expands each markup row into the lines TerminalMarkup produces for the given width and joins
    /// them in row order.
    /// </summary>
    static string[] RenderRows(List<string> markupRows, int width)
    {
        var lines = new List<string>(markupRows.Count);
        foreach (var markup in markupRows)
            lines.AddRange(TerminalMarkup.RenderLines(markup, width));
        return lines.ToArray();
    }

    /// <summary>
    /// Maps each line's plain text to its highlighted runs for both texts; when a text occurs in
    /// both, the new text's runs overwrite the old ones. A null highlighter result or any exception
    /// yields null, and Highlighted then falls back to plain escaped text for every line.
    /// </summary>
    static IReadOnlyDictionary<string, IReadOnlyList<HlRun>>? BuildSyntaxMap(
        string oldText, string newText, string? filePath)
    {
        if (filePath is null) return null;
        try
        {
            var map = new Dictionary<string, IReadOnlyList<HlRun>>();
            foreach (var text in new[] { oldText, newText })
            {
                var hlLines = Highlighters.Highlight(text, filePath);
                if (hlLines is null) return null;
                foreach (var hl in hlLines)
                    map[hl.PlainText] = hl.Runs;
            }
            return map;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// dp[i, j] is the length of the longest common subsequence of oldLines[i..] and newLines[j..],
    /// filled backwards from the ends; memory grows with n times m.
    /// </summary>
    static List<DiffLine> ComputeDiff(string[] oldLines, string[] newLines, int startLine = 1)
    {
        int n = oldLines.Length, m = newLines.Length;
        var dp = new int[n + 1, m + 1];
        for (int i = n - 1; i >= 0; i--)
            for (int j = m - 1; j >= 0; j--)
                dp[i, j] = oldLines[i] == newLines[j]
                    ? dp[i + 1, j + 1] + 1
                    : Math.Max(dp[i + 1, j], dp[i, j + 1]);

        var result = new List<DiffLine>();
        // Both counters start at startLine, and each one advances only on lines present on its own
        // side.
        int oi = 0, ni = 0, oldNo = startLine, newNo = startLine;

        while (oi < n && ni < m)
        {
            if (oldLines[oi] == newLines[ni])
            {
                result.Add(new DiffLine(DiffType.Equal, oldNo++, newNo++, oldLines[oi]));
                oi++; ni++;
            }
            else if (dp[oi + 1, ni] >= dp[oi, ni + 1])
            {
                // Ties favour deleting, so within a changed region removed lines come before added
                // ones, which is the order EnumerateCells pairs them in. For old [a, b] and new
                // [a, c], a matches first. At b against c, dp is 0 both ways, so b is deleted and
                // the tail loop inserts c.
                result.Add(new DiffLine(DiffType.Delete, oldNo++, null, oldLines[oi++]));
            }
            else
            {
                result.Add(new DiffLine(DiffType.Insert, null, newNo++, newLines[ni++]));
            }
        }

        while (oi < n)   result.Add(new DiffLine(DiffType.Delete, oldNo++, null, oldLines[oi++]));
        while (ni < m)   result.Add(new DiffLine(DiffType.Insert, null, newNo++, newLines[ni++]));

        return result;
    }

    static List<Hunk> BuildHunks(List<DiffLine> diff, int contextLines)
    {
        var changed = new List<int>();
        for (int i = 0; i < diff.Count; i++)
            if (diff[i].Type != DiffType.Equal)
                changed.Add(i);

        if (changed.Count == 0) return [];

        // Marks every entry within contextLines of any change, and overlapping windows merge.
        // Changes separated by at most twice contextLines unchanged entries therefore share one
        // hunk: with context 3, changes at 0 and 7 show 0 to 10 without a gap.
        var show = new bool[diff.Count];
        foreach (var ci in changed)
        {
            int lo = Math.Max(0, ci - contextLines);
            int hi = Math.Min(diff.Count - 1, ci + contextLines);
            for (int i = lo; i <= hi; i++) show[i] = true;
        }

        var hunks = new List<Hunk>();
        List<DiffLine>? cur = null;
        int curEnd = -1;

        // Walks the shown entries and emits a leading skip hunk, one line hunk for each contiguous
        // shown run, and a skip hunk for each hidden run between them. Example: with ten entries,
        // a change at index 5 and context 1, entries 4 to 6 are shown, giving skip 4, lines [4, 5,
        // 6], then skip 3.
        for (int i = 0; i < diff.Count; i++)
        {
            if (!show[i]) continue;
            if (cur is null)
            {
                if (curEnd >= 0)
                {
                    int gap = i - curEnd - 1;
                    if (gap > 0) { hunks.Add(new Hunk(cur, 0)); hunks.Add(new Hunk(null, gap)); }
                }
                else if (i > 0)
                {
                    hunks.Add(new Hunk(null, i));
                }
                cur = [];
            }

            // A jump past curEnd + 1 means hidden entries lie between; the current run is closed
            // and a skip hunk records how many entries were hidden.
            if (curEnd >= 0 && i > curEnd + 1 && cur.Count > 0)
            {
                hunks.Add(new Hunk(cur, 0));
                hunks.Add(new Hunk(null, i - curEnd - 1));
                cur = [];
            }

            cur!.Add(diff[i]);
            curEnd = i;
        }

        if (cur is { Count: > 0 }) hunks.Add(new Hunk(cur, 0));
        // Hidden entries after the last shown one become a trailing skip hunk.
        if (curEnd < diff.Count - 1) hunks.Add(new Hunk(null, diff.Count - 1 - curEnd));

        return hunks;
    }

    // Builds aligned (left, right) markup pairs for each side-by-side row.
    // Gutter = right-aligned line number with sign prefix, or skip marker. Code columns
    // receive highlighted + bg-tinted markup. Paired delete+insert rows keep their
    // own backgrounds so the changed side stays visibly tinted (high contrast) while
    // a missing side reads as a blank placeholder.
    static IEnumerable<(string Left, string Right)> EnumerateCells(
        List<Hunk> hunks, int codeWidth,
        IReadOnlyDictionary<string, IReadOnlyList<HlRun>>? syntax)
    {
        // Skip hunks put the same dim marker in both columns, worded as 1 line or N lines
        // unchanged.
        foreach (var hunk in hunks)
        {
            if (hunk.Lines is null)
            {
                string skip = $"[dim]⋯ {hunk.SkippedCount} line{(hunk.SkippedCount != 1 ? "s" : "")} unchanged ⋯[/]";
                yield return (skip, skip);
                continue;
            }

            var lines = hunk.Lines;
            int i = 0;
            while (i < lines.Count)
            {
                var line = lines[i];
                switch (line.Type)
                {
                    case DiffType.Equal:
                        {
                            // Unchanged lines appear on both sides with their own old and new
                            // numbers, which differ once earlier lines have been added or removed.
                            var left = Highlighted(line.Text, codeWidth, syntax, gutter: line.OldLineNo?.ToString(), gutterFg: "dim", gutterWidth: GutterWidth);
                            var right = Highlighted(line.Text, codeWidth, syntax, gutter: line.NewLineNo?.ToString(), gutterFg: "dim", gutterWidth: GutterWidth);
                            yield return (left, right);
                            i++;
                            break;
                        }

                    case DiffType.Delete:
                        {
                            // Pair deletes+inserts row-by-row, pad the shorter side.
                            var deletes = new List<DiffLine>();
                            while (i < lines.Count && lines[i].Type == DiffType.Delete) deletes.Add(lines[i++]);
                            var inserts = new List<DiffLine>();
                            while (i < lines.Count && lines[i].Type == DiffType.Insert) inserts.Add(lines[i++]);
                            // A run of deletes is paired with the inserts that directly follow it.
                            // For 3 deletes and 1 insert this yields 3 rows, and the last two have
                            // an empty right cell.
                            int maxPairs = Math.Max(deletes.Count, inserts.Count);
                            for (int p = 0; p < maxPairs; p++)
                            {
                                string left = "";
                                string right = "";
                                if (p < deletes.Count)
                                    left = Highlighted(deletes[p].Text, codeWidth, syntax, bg: RemovedBg,
                                        gutter: $"-{deletes[p].OldLineNo}", gutterFg: "red", gutterWidth: GutterWidth);
                                if (p < inserts.Count)
                                    right = Highlighted(inserts[p].Text, codeWidth, syntax, bg: AddedBg,
                                        gutter: $"+{inserts[p].NewLineNo}", gutterFg: "green", gutterWidth: GutterWidth);
                                yield return (left, right);
                            }
                            break;
                        }

                    // Reached only for inserts that no delete run precedes within this hunk, such
                    // as at the start of a hunk or right after an unchanged line.
                    case DiffType.Insert:
                        {
                            // Standalone insert: empty left, tinted right.
                            var right = Highlighted(line.Text, codeWidth, syntax, bg: AddedBg,
                                gutter: $"+{line.NewLineNo}", gutterFg: "green", gutterWidth: GutterWidth);
                            yield return ("", right);
                            i++;
                            break;
                        }
                }
            }
        }
    }

    // Builds the flat unified-mode rows (used in narrow terminals).
    static List<string> BuildUnifiedRows(List<Hunk> hunks,
        IReadOnlyDictionary<string, IReadOnlyList<HlRun>>? syntax)
    {
        var rows = new List<string>();
        foreach (var hunk in hunks)
        {
            if (hunk.Lines is null)
            {
                rows.Add($"[dim]⋯ {hunk.SkippedCount} line{(hunk.SkippedCount != 1 ? "s" : "")} unchanged ⋯[/]");
                continue;
            }
            foreach (var line in hunk.Lines)
            {
                string? bg = line.Type switch { DiffType.Delete => RemovedBg, DiffType.Insert => AddedBg, _ => null };
                // int.MaxValue turns off both truncation and background padding, so unified rows
                // carry the whole line text.
                var code = Highlighted(line.Text, int.MaxValue, syntax, bg: bg);
                // Every prefix is two visible characters, so code stays aligned across all row
                // types.
                string prefix = line.Type switch
                {
                    DiffType.Delete => "[red]-[/] ",
                    DiffType.Insert => "[green]+[/] ",
                    _               => "[dim] [/] ",
                };
                rows.Add(prefix + code);
            }
        }
        return rows;
    }

    /// <summary>
    /// Builds markup for a line. If <paramref name="syntax"/> contains an
    /// entry for <paramref name="text"/>, produces per-token <c>[#rrggbb on #bgcolor]…[/]</c>
    /// spans; otherwise escapes and wraps the raw text. When a background is given,
    /// output is padded to <paramref name="maxWidth"/> visible characters so column widths stay stable.
    /// </summary>
    static string Highlighted(string text, int maxWidth, IReadOnlyDictionary<string, IReadOnlyList<HlRun>>? syntax,
        string? bg = null, string? gutter = null, string? gutterFg = null, int gutterWidth = 0)
    {
        var sb = new StringBuilder();
        int visible = 0;

        if (gutterWidth > 0)
        {
            // Right-align the gutter text into a slot of (gutterWidth - 1) chars and
            // append a single space, so a low line number hugs the code (1 space)
            // instead of leaving a 3-space gap. gutterWidth stays constant so the
            // pair-row alignment invariant is preserved.
            string g = gutter ?? "";
            // Gutter text longer than the slot is cut to its first gutterWidth - 1 characters.
            if (g.Length > gutterWidth - 1) g = g[..Math.Max(0, gutterWidth - 1)];
            // Example with gutterWidth 6 and gutter -12: pad is 2, which gives two spaces, -12 and
            // one space, six columns in all.
            int pad = gutterWidth - 1 - g.Length;
            var attrs = new List<string>();
            if (gutterFg is not null) attrs.Add(gutterFg);
            if (bg is not null) attrs.Add("on " + bg);
            string? gutterSpec = attrs.Count > 0 ? string.Join(' ', attrs) : null;
            if (gutterSpec is not null) sb.Append('[').Append(gutterSpec).Append(']');
            sb.Append(new string(' ', pad)).Append(TerminalMarkup.Escape(g)).Append(' ');
            if (gutterSpec is not null) sb.Append("[/]");
            visible += gutterWidth;
            // Widening maxWidth by the gutter keeps the code budget at the caller's maxWidth,
            // because visible already counts the gutter.
            if (maxWidth != int.MaxValue) maxWidth += gutterWidth;
        }

        // A line with no syntax entry is truncated to the remaining budget and escaped as one
        // span; TruncateLine leaves it whole if that budget is zero or less.
        if (syntax is null || !syntax.TryGetValue(text, out var runs))
        {
            string raw = TruncateLine(text, maxWidth - visible);
            visible += raw.Length;
            string escaped = TerminalMarkup.Escape(raw);
            if (bg is not null)
                sb.Append('[').Append("on ").Append(bg).Append(']').Append(escaped).Append("[/]");
            else
                sb.Append(escaped);
        }
        else
        {
            foreach (var run in runs)
            {
                // Runs are copied until the budget is full; only the run that crosses the limit is
                // truncated, and the runs after it are dropped.
                if (visible >= maxWidth) break;
                string seg = run.Text;
                if (visible + seg.Length > maxWidth) seg = TruncateLine(seg, maxWidth - visible);
                visible += seg.Length;

                var attrs = new List<string>();
                // The foreground is written as six lowercase hex digits, so 0x1e90ff becomes
                // #1e90ff.
                if (run.Fg is { } fg) attrs.Add($"#{fg:x6}");
                if (run.Bold) attrs.Add("bold");
                if (run.Italic) attrs.Add("italic");
                if (bg is not null) attrs.Add("on " + bg);

                string escaped = TerminalMarkup.Escape(seg);
                if (attrs.Count > 0)
                    sb.Append('[').Append(string.Join(' ', attrs)).Append(']').Append(escaped).Append("[/]");
                else
                    sb.Append(escaped);
            }
        }

        // Padding uses the background colour, so tinted rows fill their whole column; visible
        // counts string characters, not terminal cell widths.
        if (bg is not null && visible < maxWidth && maxWidth != int.MaxValue)
            sb.Append('[').Append("on ").Append(bg).Append(']').Append(new string(' ', maxWidth - visible)).Append("[/]");

        return sb.ToString();
    }

    static string[] SplitLines(string text)
    {
        // Null or empty text has no lines, so diffing against it makes every line of the other
        // text an insert or a delete.
        if (string.IsNullOrEmpty(text)) return [];
        var parts = text.Split('\n');
        // A trailing newline does not add an empty last line, and each line's trailing carriage
        // return is stripped, so a, CRLF, b, CRLF gives [a, b].
        if (parts.Length > 0 && parts[^1] == "") parts = parts[..^1];
        for (int i = 0; i < parts.Length; i++)
            if (parts[i].EndsWith('\r')) parts[i] = parts[i][..^1];
        return parts;
    }

    static string TruncateLine(string line, int maxWidth)
    {
        // Example: abcdef at width 4 becomes abc…; a width of zero or less returns the line
        // unchanged.
        if (maxWidth <= 0 || line.Length <= maxWidth) return line;
        return line[..(maxWidth - 1)] + "…";
    }

    enum DiffType { Equal, Delete, Insert }

    /// <summary>
    /// A line number is null on the side where the line does not exist: OldLineNo for inserts,
    /// NewLineNo for deletes.
    /// </summary>
    record DiffLine(DiffType Type, int? OldLineNo, int? NewLineNo, string Text);
    /// <summary>
    /// Either a run of displayed lines with SkippedCount 0, or Lines null with SkippedCount holding
    /// the number of hidden unchanged entries.
    /// </summary>
    record Hunk(List<DiffLine>? Lines, int SkippedCount);
}
