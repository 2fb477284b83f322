using System.Text;

namespace AIPanel;

public sealed class DiffLine
{
    public DiffLine(DiffLineKind kind, string text)
    {
        Kind = kind;
        Text = text ?? string.Empty;
    }

    public DiffLineKind Kind { get; }
    public string Text { get; }
}

/// <summary>
/// Minimal line-based diff used to render a write/edit/delete as it happened.
///
/// Deliberately not a proper unified diff: there are no hunk headers, no line numbers and no <c>@@</c>
/// markers. For the panel that is the point — it needs to read as "this is what the model changed",
/// not as something to apply.
/// </summary>
public static class TextDiff
{
    /// <summary>Unchanged lines kept around each change.</summary>
    public const int DefaultContextLines = 2;

    /// <summary>Beyond this the quadratic alignment table is not built.</summary>
    public const int MaxLinesForLcs = 400;

    /// <summary>Stands in for a run of unchanged lines that was left out.</summary>
    public const string SkippedMarker = "⋯";

    /// <summary>Cap on what the view renders.</summary>
    public const int MaxRenderedLines = 200;

    /// <param name="oldText">What the file used to contain; pass <c>null</c> for a file being created.</param>
    /// <param name="newText">What the file now contains; pass <c>null</c> for a file being deleted.</param>
    public static IReadOnlyList<DiffLine> Compute(string? oldText, string? newText, int contextLines = DefaultContextLines)
    {
        string[] oldLines = SplitLines(oldText);
        string[] newLines = SplitLines(newText);

        // The LCS table costs (n+1)*(m+1) ints. Above 400 lines on either side the whole old text
        // is shown removed and the new text added, without trimming context.
        if (oldLines.Length > MaxLinesForLcs || newLines.Length > MaxLinesForLcs)
            return Wholesale(oldLines, newLines);

        // An empty old text means a creation and gives all Added lines, while an empty new text
        // means a deletion and gives all Removed lines.
        return TrimContext(Align(oldLines, newLines), contextLines);
    }

    public static int CountAdded(IReadOnlyList<DiffLine>? lines) => Count(lines, DiffLineKind.Added);

    public static int CountRemoved(IReadOnlyList<DiffLine>? lines) => Count(lines, DiffLineKind.Removed);

    /// <summary>
    /// The lines a view renders, capped so a very large rewrite cannot grind the layout thread.
    /// The lines left out are summarized by an ordinary <see cref="DiffLineKind.Skipped"/> marker
    /// that counts them per kind.
    /// </summary>
    public static IReadOnlyList<DiffLine>? CapForDisplay(IReadOnlyList<DiffLine>? lines)
    {
        if (lines == null || lines.Count <= MaxRenderedLines)
            return lines;

        int added = 0;
        int removed = 0;
        int context = 0;
        // The loop starts at MaxRenderedLines - 1 because the marker takes the last visible slot.
        // For example, 250 lines render as 199 lines plus a marker counting 51.
        for (int i = MaxRenderedLines - 1; i < lines.Count; i++)
        {
            switch (lines[i].Kind)
            {
                case DiffLineKind.Added: added++; break;
                case DiffLineKind.Removed: removed++; break;
                default: context++; break;
            }
        }

        StringBuilder marker = new StringBuilder(SkippedMarker).Append(' ');
        if (added > 0) marker.Append('+').Append(added).Append(' ');
        if (removed > 0) marker.Append('-').Append(removed).Append(' ');
        // Skipped markers left over from context trimming are counted with the context lines.
        marker.Append(added + removed + context).Append(" more lines not shown");

        List<DiffLine> capped = new List<DiffLine>(MaxRenderedLines);
        for (int i = 0; i < MaxRenderedLines - 1; i++)
            capped.Add(lines[i]);
        capped.Add(new DiffLine(DiffLineKind.Skipped, marker.ToString()));
        return capped;
    }

    private static int Count(IReadOnlyList<DiffLine>? lines, DiffLineKind kind)
    {
        if (lines == null)
            return 0;

        int count = 0;
        foreach (DiffLine line in lines)
        {
            if (line.Kind == kind)
                count++;
        }
        return count;
    }

    private static string[] SplitLines(string? text)
    {
        if (string.IsNullOrEmpty(text))
            return Array.Empty<string>();

        // CRLF and lone CR are folded to LF, so line-ending changes alone never show as edits.
        string normalized = text!.Replace("\r\n", "\n").Replace('\r', '\n');
        // Exactly one trailing newline is dropped, so "a\n" is one line and not "a" plus an empty
        // line.
        if (normalized.EndsWith("\n", StringComparison.Ordinal))
            normalized = normalized.Substring(0, normalized.Length - 1);
        return normalized.Split('\n');
    }

    private static List<DiffLine> Wholesale(string[] oldLines, string[] newLines)
    {
        List<DiffLine> lines = new List<DiffLine>(oldLines.Length + newLines.Length);
        foreach (string line in oldLines)
            lines.Add(new DiffLine(DiffLineKind.Removed, "- " + line));
        foreach (string line in newLines)
            lines.Add(new DiffLine(DiffLineKind.Added, "+ " + line));
        return lines;
    }

    private static List<DiffLine> Align(string[] oldLines, string[] newLines)
    {
        int n = oldLines.Length;
        int m = newLines.Length;

        // lcs[i, j] = length of the longest common subsequence of oldLines[i..] and newLines[j..]
        int[,] lcs = new int[n + 1, m + 1];
        for (int i = n - 1; i >= 0; i--)
        {
            for (int j = m - 1; j >= 0; j--)
            {
                // The table is filled from the end backwards, so each cell reads only the row
                // below and the column to the right. The extra row and column stay 0 as the
                // empty-suffix base case.
                lcs[i, j] = string.Equals(oldLines[i], newLines[j], StringComparison.Ordinal)
                    ? lcs[i + 1, j + 1] + 1
                    : Math.Max(lcs[i + 1, j], lcs[i, j + 1]);
            }
        }

        List<DiffLine> lines = new List<DiffLine>();
        int a = 0;
        int b = 0;
        while (a < n && b < m)
        {
            if (string.Equals(oldLines[a], newLines[b], StringComparison.Ordinal))
            {
                lines.Add(new DiffLine(DiffLineKind.Context, "  " + oldLines[a]));
                a++;
                b++;
            }
            else if (lcs[a + 1, b] >= lcs[a, b + 1])
            {
                // removal first, so an edit reads as the deletion followed by the insertion
                lines.Add(new DiffLine(DiffLineKind.Removed, "- " + oldLines[a]));
                a++;
            }
            else
            {
                lines.Add(new DiffLine(DiffLineKind.Added, "+ " + newLines[b]));
                b++;
            }
        }

        while (a < n)
            lines.Add(new DiffLine(DiffLineKind.Removed, "- " + oldLines[a++]));
        while (b < m)
            lines.Add(new DiffLine(DiffLineKind.Added, "+ " + newLines[b++]));

        return lines;
    }

    /// <summary>
    /// Drops unchanged lines further than <paramref name="contextLines"/> from any change, collapsing
    /// each dropped run into one <see cref="DiffLineKind.Skipped"/> marker.
    /// </summary>
    private static List<DiffLine> TrimContext(List<DiffLine> lines, int contextLines)
    {
        // A negative context is treated as 0, which keeps only the changed lines themselves.
        if (contextLines < 0)
            contextLines = 0;

        bool[] keep = new bool[lines.Count];
        for (int i = 0; i < lines.Count; i++)
        {
            if (lines[i].Kind == DiffLineKind.Context)
                continue;

            int from = Math.Max(0, i - contextLines);
            int to = Math.Min(lines.Count - 1, i + contextLines);
            for (int j = from; j <= to; j++)
                keep[j] = true;
        }

        List<DiffLine> trimmed = new List<DiffLine>(lines.Count);
        bool gapOpen = false;
        for (int i = 0; i < lines.Count; i++)
        {
            if (keep[i])
            {
                trimmed.Add(lines[i]);
                gapOpen = false;
            }
            else if (!gapOpen)
            {
                trimmed.Add(new DiffLine(DiffLineKind.Skipped, SkippedMarker));
                gapOpen = true;
            }
        }
        return trimmed;
    }
}
