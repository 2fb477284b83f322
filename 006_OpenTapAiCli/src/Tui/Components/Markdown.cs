/*
 * Collects markdown text under a lock and turns it into terminal lines, caching one result for the
 * last width rendered. Render takes a snapshot of the source and a version number under the lock,
 * converts the text outside the lock, and then caches the lines only if no Append, SetMarkdown or
 * Invalidate changed the version in the meantime. RenderToLines makes one pass over the source
 * lines. It hands fenced code blocks and pipe tables to child components, whose lines are cut to
 * the width. Headers, list items and plain text go through markup wrapping, and trailing empty
 * lines are removed at the end.
 */
namespace OpenTap.Ai.Cli.Tui.Components;

/// <summary>A simple component that renders its markdown source to ANSI lines.</summary>
public class Markdown : IComponent
{
    /// <summary>
    /// Guards _source and the cache fields; Render locks twice, once to take a snapshot and once to
    /// store the result, and holds no lock in between.
    /// </summary>
    private readonly object _sync = new();
    private readonly System.Text.StringBuilder _source = new();
    private string[]? _cached;
    /// <summary>
    /// -1 means no cache: Render clamps widths to at least 1, so a cached width of -1 can never
    /// match.
    /// </summary>
    private int _cachedWidth = -1;
    /// <summary>
    /// Every mutation increments this, so a render that began before the change can tell that its
    /// snapshot is out of date.
    /// </summary>
    private long _version;

    public Markdown(string markdown = "")
    {
        if (!string.IsNullOrEmpty(markdown))
            _source.Append(markdown);
    }

    /// <summary>The raw markdown source accumulated so far.</summary>
    public string Source
    {
        get
        {
            lock (_sync)
                return _source.ToString();
        }
    }

    public void Append(string markdown)
    {
        if (string.IsNullOrEmpty(markdown))
            return;
        lock (_sync)
        {
            _source.Append(markdown);
            _cachedWidth = -1;
            _cached = null;
            _version++;
        }
    }

    public void SetMarkdown(string markdown)
    {
        lock (_sync)
        {
            _source.Clear();
            if (!string.IsNullOrEmpty(markdown))
                _source.Append(markdown);
            _cachedWidth = -1;
            _cached = null;
            _version++;
        }
    }

    public void Invalidate()
    {
        lock (_sync)
        {
            _cachedWidth = -1;
            _cached = null;
            _version++;
        }
    }

    public string[] Render(int width)
    {
        // Zero or negative widths render as a single column.
        width = Math.Max(1, width);
        string text;
        long version;
        lock (_sync)
        {
            if (_cached != null && _cachedWidth == width)
                return _cached;
            text = _source.ToString();
            version = _version;
        }

        // Runs without the lock so that Append calls from other threads are not blocked while a
        // long document converts.
        var lines = RenderToLines(text, width);

        lock (_sync)
        {
            // If the text changed after the snapshot, these lines are still returned but not
            // cached, so the next Render converts the new text.
            if (_version == version)
            {
                _cached = lines;
                _cachedWidth = width;
            }
        }

        return lines;
    }

    /// <summary>Pure markdown → prewritten-ANSI conversion (no caching).</summary>
    internal static string[] RenderToLines(string markdown, int width)
    {
        width = Math.Max(1, width);
        var output = new List<string>();
        // CRLF is normalised first so that Windows line endings leave no stray '\r' at the end of
        // each line.
        var lines = markdown.Replace("\r\n", "\n").Split('\n');
        var i = 0;
        while (i < lines.Length)
        {
            var line = lines[i];
            var trimmed = line.TrimStart();

            // Fenced code block.
            if (trimmed.StartsWith("```", StringComparison.Ordinal))
            {
                // For example, "```csharp" gives lang "csharp", and a bare "```" gives "".
                var lang = trimmed.Length > 3 ? trimmed[3..].Trim() : "";
                var code = new List<string>();
                i++;
                // A block with no closing fence takes every remaining line.
                while (i < lines.Length && !lines[i].TrimStart().StartsWith("```", StringComparison.Ordinal))
                {
                    code.Add(lines[i]);
                    i++;
                }

                // Steps past the closing fence only when one exists.
                if (i < lines.Length)
                    i++;
                EmitComponent(output, BuildCodePanel(code, lang), width);
                continue;
            }

            // Table: collect consecutive table lines.
            if (IsTableLine(line))
            {
                var tableLines = new List<string>();
                // The first line already passed IsTableLine, so at least one line is consumed and
                // i always advances.
                while (i < lines.Length && IsTableLine(lines[i]))
                    tableLines.Add(lines[i++]);
                var tbl = BuildTable(tableLines);
                // Null only when every collected line is a separator row; those lines then produce
                // no output.
                if (tbl != null)
                    EmitComponent(output, tbl, width);
                continue;
            }

            // Horizontal rule.
            if (trimmed.Length >= 3 && trimmed.All(c => c == trimmed[0]) && "-*_".Contains(trimmed[0]))
            {
                output.Add("\u001B[2m" + new string('─', width) + "\u001B[0m");
                i++;
                continue;
            }

            // Any leading '#' counts as a header, even with no space after it, such as "#tag".
            if (trimmed.StartsWith('#'))
            {
                output.AddRange(WrapMarkup(RenderHeaderMarkup(trimmed), width));
                i++;
                continue;
            }

            // List items.
            var unorderedMatch = System.Text.RegularExpressions.Regex.Match(trimmed, @"^[-*]\s+(.*)$");
            if (unorderedMatch.Success)
            {
                // The indent is measured on the original line and put back before the bullet, so
                // nested items keep their depth.
                var indent = line.Length - line.TrimStart().Length;
                var item = new string(' ', indent) + "[cyan]•[/] " + MarkdownRenderer.FormatInlineMarkdown(unorderedMatch.Groups[1].Value);
                output.AddRange(WrapMarkup(item, width));
                i++;
                continue;
            }

            // For example, "  2. Done" becomes "  [cyan]2.[/] Done" before inline formatting and
            // wrapping.
            var orderedMatch = System.Text.RegularExpressions.Regex.Match(trimmed, @"^(\d+)\.\s+(.*)$");
            if (orderedMatch.Success)
            {
                var indent = line.Length - line.TrimStart().Length;
                var pad = new string(' ', indent);
                var prefix = pad + $"[cyan]{orderedMatch.Groups[1].Value}.[/] ";
                var text = MarkdownRenderer.FormatInlineMarkdown(orderedMatch.Groups[2].Value);
                output.AddRange(WrapMarkup(prefix + text, width));
                i++;
                continue;
            }

            // The untrimmed line is used here, so leading spaces are kept; blank lines also go
            // through this path.
            output.AddRange(WrapMarkup(MarkdownRenderer.FormatInlineMarkdown(line), width));
            i++;
        }

        while (output.Count > 0 && output[^1].Length == 0)
            output.RemoveAt(output.Count - 1);
        return output.ToArray();
    }

    private static string RenderHeaderMarkup(string line)
    {
        // Counts the leading '#' characters: "### Setup" is level 3 and becomes "[bold magenta]─
        // Setup[/]", and level 4 or deeper gets plain bold with no prefix.
        var level = 0;
        while (level < line.Length && line[level] == '#') level++;
        var text = line[level..].Trim();
        (var markup, var prefix) = level switch
        {
            1 => ("bold cyan", "═══ "),
            2 => ("bold blue", "── "),
            3 => ("bold magenta", "─ "),
            _ => ("bold", ""),
        };
        // Header text goes through TerminalMarkup.Escape rather than FormatInlineMarkdown, which
        // list items and paragraphs use.
        return $"[{markup}]{prefix}{TerminalMarkup.Escape(text)}[/]";
    }

    private static string[] WrapMarkup(string markup, int width)
        => TerminalMarkup.RenderLines(markup, width);

    private static IComponent BuildCodePanel(List<string> code, string lang)
    {
        var subtitle = string.IsNullOrEmpty(lang) ? "Code" : lang;
        var panel = new FlatPanel
        {
            Variant = FlatPanelVariant.PanelMuted,
            Subtitle = subtitle,
            PaddingX = 1,
            HalfTopEdge = true,
            HalfBottomEdge = true,
        };
        panel.Add(new StaticLines(code));
        return panel;
    }

    /// <summary>
    /// Lines wider than the width are cut with TruncateToWidth, and narrower lines pass through
    /// unchanged.
    /// </summary>
    private static void EmitComponent(List<string> output, IComponent component, int width)
    {
        foreach (var line in component.Render(width))
        {
            // Match every direct-to-console line emitter: a component that emits a
            // wide line must never exceed the terminal width.
            output.Add(TextMeasure.VisibleWidth(line) > width
                ? TextMeasure.TruncateToWidth(line, width)
                : line);
        }
    }

    private static bool IsTableLine(string line)
    {
        var trimmed = line.Trim();
        // Length > 1 stops a lone "|" from being taken as a one-line table.
        return trimmed.StartsWith('|') && trimmed.EndsWith('|') && trimmed.Length > 1;
    }

    private static bool IsSeparatorLine(string line)
    {
        var trimmed = line.Trim();
        if (!trimmed.StartsWith('|') || !trimmed.EndsWith('|'))
            return false;
        // After the outer pipes are removed, every cell must be non-empty and contain only '-',
        // ':' or spaces, as in "| --- | :-: |".
        var inner = trimmed[1..^1];
        return inner.Split('|').All(cell =>
        {
            var c = cell.Trim();
            return c.Length > 0 && c.All(ch => ch == '-' || ch == ':' || ch == ' ');
        });
    }

    private static IComponent? BuildTable(List<string> lines)
    {
        // Separator rows are skipped wherever they appear, and the first remaining row becomes the
        // header. Rows are split on every '|', so rows can have different cell counts.
        var dataRows = new List<string[]>();
        foreach (var line in lines)
        {
            if (IsSeparatorLine(line))
                continue;
            var trimmed = line.Trim();
            if (trimmed.StartsWith('|'))
                trimmed = trimmed[1..];
            if (trimmed.EndsWith('|'))
                trimmed = trimmed[..^1];
            dataRows.Add(trimmed.Split('|').Select(c => c.Trim()).ToArray());
        }

        if (dataRows.Count == 0)
            return null;
        return new TextTable(dataRows[0], dataRows.Skip(1));
    }
}
