/*
 * Turns Markdown text into a tree of block nodes that hold inline nodes. Parse normalizes line
 * endings, splits the text into lines and, at each non-blank line, tries the block kinds in a
 * fixed order: code fence, thematic break, heading, block quote, list, table, and finally
 * paragraph. Each block helper consumes lines and returns the index of the first line it did not
 * use. Block quotes and list items strip their prefix or indentation and feed the remaining text
 * back into Parse, so nesting comes from recursion. Text inside blocks goes through ParseInlines,
 * a single left-to-right scan that recurses for bold, italic, strikethrough and link labels.
 * Underscore emphasis obeys flanking tests, while asterisks open and close anywhere.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace AIPanel;

/// <summary>Inline content inside a paragraph, heading, cell, etc.</summary>
public abstract class MdInline
{
    protected MdInline() { }
}

public sealed class MdText : MdInline
{
    /// <summary>
    /// Literal text with backslash escapes already resolved by the inline scanner.
    /// </summary>
    public string Value { get; }
    public MdText(string value) { Value = value; }
}

/// <summary>
/// Emitted by the inline scanner for each '\n', which is how the separate source lines of a
/// paragraph stay apart.
/// </summary>
public sealed class MdLineBreak : MdInline
{
    public MdLineBreak() { }
}

public sealed class MdBold : MdInline
{
    /// <summary>
    /// Children come from a recursive inline parse of the text between the delimiters.
    /// </summary>
    public IReadOnlyList<MdInline> Inlines { get; }
    public MdBold(IReadOnlyList<MdInline> inlines) { Inlines = inlines; }
}

public sealed class MdItalic : MdInline
{
    public IReadOnlyList<MdInline> Inlines { get; }
    public MdItalic(IReadOnlyList<MdInline> inlines) { Inlines = inlines; }
}

public sealed class MdStrikethrough : MdInline
{
    public IReadOnlyList<MdInline> Inlines { get; }
    public MdStrikethrough(IReadOnlyList<MdInline> inlines) { Inlines = inlines; }
}

public sealed class MdCode : MdInline
{
    /// <summary>
    /// Raw text between two backticks; escapes inside it are not processed.
    /// </summary>
    public string Value { get; }
    public MdCode(string value) { Value = value; }
}

public sealed class MdLink : MdInline
{
    public IReadOnlyList<MdInline> Inlines { get; }
    /// <summary>
    /// For a file-path target, this is the path after any trailing ":number" or "#Lnumber" has been
    /// stripped.
    /// </summary>
    public string Url { get; }
    /// <summary>
    /// Null unless a quoted title follows the destination inside the parentheses.
    /// </summary>
    public string Title { get; }
    public MdLink(IReadOnlyList<MdInline> inlines, string url, string title = null) { Inlines = inlines; Url = url; Title = title; }
}

/// <summary>
/// Pure Markdown parser for the chat renderer. It produces a small,
/// renderer-agnostic AST so conversation formatting logic is easy to test and
/// independent from WPF visual types.
/// </summary>
public static class MarkdownParser
{
    /// <summary>
    /// Null or empty input yields an empty list. The order of the checks below decides ties, e.g.
    /// "- - -" matches the thematic break before it can match a list.
    /// </summary>
    public static IReadOnlyList<MdBlock> Parse(string source)
    {
        var blocks = new List<MdBlock>();
        if (string.IsNullOrEmpty(source))
            return blocks;

        // CRLF is replaced first so that "\r\n" becomes one line break rather than two.
        string[] lines = source.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        int i = 0;
        while (i < lines.Length)
        {
            string line = lines[i];
            if (line.Trim().Length == 0)
            {
                i++;
                continue;
            }

            string fence = GetCodeFence(line);
            if (fence != null)
            {
                i = ParseFencedCode(lines, i, fence, blocks);
                continue;
            }

            if (IsThematicBreak(line))
            {
                blocks.Add(new MdThematicBreak());
                i++;
                continue;
            }

            int headingLevel = GetHeadingLevel(line);
            if (headingLevel > 0)
            {
                // Example: "## Title ##" has level 2; Substring gives " Title ##", Trim gives
                // "Title ##", and TrimEnd('#') then TrimEnd gives "Title".
                string heading = line.Substring(headingLevel).Trim();
                heading = heading.TrimEnd('#').TrimEnd();
                blocks.Add(new MdHeading(headingLevel, ParseInlines(heading)));
                i++;
                continue;
            }

            if (IsBlockQuote(line))
            {
                i = ParseBlockQuote(lines, i, blocks);
                continue;
            }

            if (GetUnorderedMarker(line) != '\0' || GetOrderedMarkerLength(line, out int n) > 0)
            {
                i = ParseList(lines, i, blocks);
                continue;
            }

            // A table needs a pipe on this line and a valid delimiter row on the next one;
            // otherwise the line falls through to a paragraph.
            if (line.IndexOf('|') >= 0 && i + 1 < lines.Length && IsTableDelimiterRow(lines[i + 1]))
            {
                i = ParseTable(lines, i, blocks);
                continue;
            }

            // Paragraph is the fallback; it always consumes at least the current line, so the loop
            // makes progress.
            i = ParseParagraph(lines, i, blocks);
        }

        return blocks;
    }

    private static string GetCodeFence(string line)
    {
        // Only leading spaces are stripped, and the fence is reported as three characters even
        // when the run is longer, e.g. "````" yields "```".
        string trimmed = line.TrimStart(' ');
        if (trimmed.StartsWith("```"))
            return "```";
        if (trimmed.StartsWith("~~~"))
            return "~~~";
        return null;
    }

    private static int ParseFencedCode(string[] lines, int start, string fence, List<MdBlock> blocks)
    {
        // The info string is whatever follows the fence, e.g. "```csharp" gives "csharp".
        string info = lines[start].TrimStart(' ').Substring(fence.Length).Trim();
        var code = new StringBuilder();
        int i = start + 1;
        for (; i < lines.Length; i++)
        {
            string trimmed = lines[i].TrimStart(' ');
            if (trimmed.StartsWith(fence))
            {
                // A closing line may hold only fence characters and spaces: "````" closes a "```"
                // fence, but "```js" is kept as code.
                string tail = trimmed.TrimEnd(fence[0] == '`' ? '`' : '~', ' ');
                if (tail.Length == 0)
                {
                    // Steps past the closing line so the caller resumes after it. If no closing
                    // line is found, the block runs to the end of the input.
                    i++;
                    break;
                }
            }
            code.Append(lines[i]);
            code.Append('\n');
        }

        string value = code.ToString();
        // Drops the newline that was appended after the last code line.
        if (value.EndsWith("\n"))
            value = value.Substring(0, value.Length - 1);
        blocks.Add(new MdCodeBlock(value, info));
        return i;
    }

    private static bool IsThematicBreak(string line)
    {
        // Examples: "- - -" and "***" count three markers and pass; "--x" fails on the 'x'; "**"
        // is too short.
        string trimmed = line.Trim();
        if (trimmed.Length < 3)
            return false;
        char marker = trimmed[0];
        if (marker != '-' && marker != '*' && marker != '_')
            return false;

        int count = 0;
        foreach (char c in trimmed)
        {
            if (c == marker)
                count++;
            else if (c != ' ')
                return false;
        }
        return count >= 3;
    }

    private static int GetHeadingLevel(string line)
    {
        int level = 0;
        // Headings must start in column 0. "#Title" returns 0 because no space follows, "#######"
        // returns 0 for being over six, and a bare "#" returns 1.
        while (level < line.Length && line[level] == '#')
            level++;
        if (level < 1 || level > 6)
            return 0;
        if (level < line.Length && line[level] != ' ')
            return 0;
        return level;
    }

    private static bool IsBlockQuote(string line)
    {
        return line.TrimStart(' ').StartsWith(">");
    }

    private static int ParseBlockQuote(string[] lines, int start, List<MdBlock> blocks)
    {
        var quoted = new List<string>();
        int i = start;
        for (; i < lines.Length; i++)
        {
            // Each consecutive line that starts with '>' after spaces belongs to the quote; the
            // first line without one ends it.
            string trimmed = lines[i].TrimStart(' ');
            if (!trimmed.StartsWith(">"))
                break;
            // Removes the '>' and at most one following space, so "> > x" leaves "> x" for the
            // recursive parse to turn into a nested quote.
            string content = trimmed.Substring(1);
            if (content.StartsWith(" "))
                content = content.Substring(1);
            quoted.Add(content);
        }

        // Nested parsing, block-aware
        var inner = new List<MdBlock>(Parse(string.Join("\n", quoted)));
        blocks.Add(new MdBlockQuote(inner));
        return i;
    }

    private static char GetUnorderedMarker(string line)
    {
        // The marker must be followed by a space, so "-x" and a lone "-" are not list items.
        string trimmed = line.TrimStart(' ');
        if (trimmed.Length < 2)
            return '\0';
        char c = trimmed[0];
        if ((c == '-' || c == '*' || c == '+') && trimmed[1] == ' ')
            return c;
        return '\0';
    }

    private static int GetOrderedMarkerLength(string line, out int number)
    {
        number = 0;
        string trimmed = line.TrimStart(' ');
        int idx = 0;
        while (idx < trimmed.Length && char.IsDigit(trimmed[idx]))
            idx++;
        if (idx == 0)
            return 0;
        if (idx >= trimmed.Length)
            return 0;
        char marker = trimmed[idx];
        if (marker != '.' && marker != ')')
            return 0;
        if (idx + 1 >= trimmed.Length || trimmed[idx + 1] != ' ')
            return 0;
        int.TryParse(trimmed.Substring(0, idx), out number);
        // Returns the column where item text starts, e.g. "  12. foo" gives 2 + 2 + 2 = 6, with
        // number set to 12.
        return line.Length - trimmed.Length + idx + 2;
    }

    private static int ParseList(string[] lines, int start, List<MdBlock> blocks)
    {
        var list = ParseListAt(lines, start, out int next);
        if (list != null)
            blocks.Add(list);
        // Forces the index to advance by at least one line so Parse cannot loop forever on a line
        // it routed here.
        return next <= start ? start + 1 : next;
    }

    private readonly struct ListMarker
    {
        public readonly bool Ordered;
        public readonly int Number;
        /// <summary>
        /// Indent is the count of leading spaces before the marker, and ContentCol is the column
        /// just after the marker and its single space.
        /// </summary>
        public readonly int Indent;
        public readonly int ContentCol;

        public ListMarker(bool ordered, int number, int indent, int contentCol)
        {
            Ordered = ordered;
            Number = number;
            Indent = indent;
            ContentCol = contentCol;
        }
    }

    private static bool TryGetListMarker(string line, out ListMarker marker)
    {
        marker = default;
        int indent = 0;
        while (indent < line.Length && line[indent] == ' ')
            indent++;

        if (indent >= line.Length)
            return false;

        char c = line[indent];
        if ((c == '-' || c == '*' || c == '+') && indent + 1 < line.Length && line[indent + 1] == ' ')
        {
            marker = new ListMarker(false, 0, indent, indent + 2);
            return true;
        }

        // Example: "  3) x" gives indent 2, digits ending at j = 3, ContentCol 5, and number 3. "-
        // x" gives ContentCol 2.
        int j = indent;
        while (j < line.Length && char.IsDigit(line[j]))
            j++;

        if (j > indent && j < line.Length && (line[j] == '.' || line[j] == ')') &&
            j + 1 < line.Length && line[j + 1] == ' ')
        {
            int.TryParse(line.Substring(indent, j - indent), out int number);
            marker = new ListMarker(true, number, indent, j + 2);
            return true;
        }

        return false;
    }

    private static MdList ParseListAt(string[] lines, int start, out int next)
    {
        next = start;
        if (!TryGetListMarker(lines[start], out var marker))
            return null;

        // Only the first marker decides whether the list is ordered. Later items are checked for
        // indentation, not for marker kind.
        bool ordered = marker.Ordered;
        int contentIndent = marker.Indent;
        int startNumber = ordered ? marker.Number : 1;
        var items = new List<MdListItem>();

        int i = start;
        while (i < lines.Length)
        {
            string line = lines[i];
            if (line.Trim().Length == 0)
            {
                i++;
                continue;
            }

            // A non-marker line, or a marker indented less than the list, ends the list.
            if (!TryGetListMarker(line, out var m) || m.Indent < contentIndent)
                break;

            if (m.Indent > contentIndent)
            {
                if (items.Count == 0)
                {
                    contentIndent = m.Indent;
                }
                else
                {
                    // A marker indented deeper than the list but short of the previous item's
                    // content column ends this list, and Parse then starts a new list at that
                    // line.
                    break;
                }
            }

            if (ordered && items.Count == 0)
                startNumber = m.Number;

            string content = line.Substring(Math.Min(m.ContentCol, line.Length));
            bool? task = TryTakeTaskMarker(ref content);
            var itemLines = new List<string> { content };

            int j = i + 1;
            for (; j < lines.Length; j++)
            {
                string follow = lines[j];
                // Keeps a blank line inside the item only when the next line is non-blank and
                // indented to the content column. For example, "- a", "", "  b" gives item lines
                // "a", "", "b", which become two paragraphs.
                if (follow.Trim().Length == 0)
                {
                    if (j + 1 >= lines.Length)
                        break;
                    string next2 = lines[j + 1];
                    int nextIndent = CountIndent(next2);
                    if (next2.Trim().Length == 0 || nextIndent < m.ContentCol)
                        break;
                    itemLines.Add(string.Empty);
                    continue;
                }

                int followIndent = CountIndent(follow);
                // A less-indented line ends the item. This includes the next sibling marker, whose
                // indent is below ContentCol.
                if (followIndent < m.ContentCol)
                    break;

                // Strips the content-column indentation so nested lists and fences re-parse as if
                // they started in column 0.
                itemLines.Add(follow.Substring(m.ContentCol));
            }

            // The item's lines are parsed recursively as a full document.
            var itemBlocks = new List<MdBlock>(Parse(string.Join("\n", itemLines)));
            items.Add(new MdListItem(itemBlocks, task));
            // j may point at a blank line; the blank-skip at the top of the loop lets "- a", "",
            // "- b" stay one list.
            i = j;
        }

        if (items.Count == 0)
        {
            next = start + 1;
            return null;
        }

        next = i;
        // The start number is clamped to at least 1, so a list beginning "0." starts at 1.
        return new MdList(ordered, Math.Max(startNumber, 1), items);
    }

    private static int CountIndent(string line)
    {
        int indent = 0;
        while (indent < line.Length && line[indent] == ' ')
            indent++;
        return indent;
    }

    private static bool? TryTakeTaskMarker(ref string content)
    {
        string trimmed = content.TrimStart(' ');
        if (trimmed.Length < 3 || trimmed[0] != '[' || trimmed[2] != ']')
            return null;
        char state = trimmed[1];
        if (state != ' ' && state != 'x' && state != 'X')
            return null;
        if (trimmed.Length > 3 && trimmed[3] != ' ')
            return null;

        // A bare "[x]" with nothing after it is still a task, with empty content.
        content = trimmed.Length > 3 ? trimmed.Substring(4) : string.Empty;
        return state != ' ';
    }


    private static int ParseParagraph(string[] lines, int start, List<MdBlock> blocks)
    {
        var paragraph = new StringBuilder();
        int i = start;
        for (; i < lines.Length; i++)
        {
            string line = lines[i];
            if (line.Trim().Length == 0)
                break;
            // From the second line on, any line that could start another block ends the paragraph,
            // using the same tests Parse applies.
            if (i != start && (GetCodeFence(line) != null || GetHeadingLevel(line) > 0 || IsThematicBreak(line) || IsBlockQuote(line) || GetUnorderedMarker(line) != '\0' || GetOrderedMarkerLength(line, out _) > 0 || (line.IndexOf('|') >= 0 && i + 1 < lines.Length && IsTableDelimiterRow(lines[i + 1]))))
                break;

            if (paragraph.Length > 0)
                paragraph.Append('\n');
            // Lines are trimmed and joined with '\n'; ParseInlines turns each join into a line
            // break.
            paragraph.Append(line.Trim());
        }
        blocks.Add(new MdParagraph(ParseInlines(paragraph.ToString())));
        return i;
    }

    private static bool IsTableDelimiterRow(string line)
    {
        string trimmed = line.Trim();
        if (trimmed.Length == 0)
            return false;
        bool hasDash = false;
        foreach (char c in trimmed)
        {
            if (c == '-')
                hasDash = true;
            else if (c != '|' && c != ':' && c != ' ')
                return false;
        }
        if (!hasDash)
            return false;

        // Every non-empty cell must match an optional ':', one or more dashes, and an optional
        // ':'. "|:--|--:|" passes, but "| - - |" fails because of the space between the dashes.
        foreach (string cell in SplitTableCells(trimmed))
        {
            string t = cell.Trim();
            if (t.Length == 0)
                continue;
            int p = 0;
            if (p < t.Length && t[p] == ':') p++;
            int dashes = 0;
            while (p < t.Length && t[p] == '-') { p++; dashes++; }
            if (p < t.Length && t[p] == ':') p++;
            if (p != t.Length || dashes == 0)
                return false;
        }
        return true;
    }

    private static List<string> SplitTableCells(string line)
    {
        string content = line.Trim();
        if (content.StartsWith("|"))
            content = content.Substring(1);
        // An escaped trailing pipe is kept as content rather than stripped as the row border.
        if (content.EndsWith("|") && !content.EndsWith("\\|"))
            content = content.Substring(0, content.Length - 1);

        var cells = new List<string>();
        var current = new StringBuilder();
        for (int i = 0; i < content.Length; i++)
        {
            char c = content[i];
            if (c == '\\' && i + 1 < content.Length)
            {
                // The backslash is kept along with the next character so "\|" does not split cells
                // and is later unescaped by ParseInlines. Example: "| a | b\|c |" yields " a " and
                // " b\|c ".
                current.Append(c);
                current.Append(content[i + 1]);
                i++;
            }
            else if (c == '|')
            {
                cells.Add(current.ToString());
                current.Clear();
            }
            else
            {
                current.Append(c);
            }
        }
        cells.Add(current.ToString());
        return cells;
    }

    private static int ParseTable(string[] lines, int start, List<MdBlock> blocks)
    {
        var headerCells = SplitTableCells(lines[start]);
        var alignments = ParseAlignments(lines[start + 1], headerCells.Count);
        // The header fixes the column count. BuildCells pads shorter body rows with empty cells
        // and drops extra ones.
        int columns = headerCells.Count;

        var header = new MdTableRow(BuildCells(headerCells, columns));
        var rows = new List<MdTableRow>();
        int i = start + 2;
        for (; i < lines.Length; i++)
        {
            string line = lines[i];
            // Body rows end at a blank line or at the first line with no pipe.
            if (line.Trim().Length == 0 || line.IndexOf('|') < 0)
                break;
            rows.Add(new MdTableRow(BuildCells(SplitTableCells(line), columns)));
        }

        blocks.Add(new MdTable(header, alignments, rows));
        return i;
    }

    private static IReadOnlyList<MdColumnAlignment> ParseAlignments(string delimiterRow, int columns)
    {
        var cells = SplitTableCells(delimiterRow);
        var alignments = new List<MdColumnAlignment>(columns);
        for (int i = 0; i < columns; i++)
        {
            string marker = i < cells.Count ? cells[i].Trim() : string.Empty;
            // ":-:" gives Center, "--:" gives Right, ":--" gives Left, and "---" or a missing cell
            // gives None.
            bool left = marker.StartsWith(":");
            bool right = marker.EndsWith(":");
            if (left && right) alignments.Add(MdColumnAlignment.Center);
            else if (right) alignments.Add(MdColumnAlignment.Right);
            else if (left) alignments.Add(MdColumnAlignment.Left);
            else alignments.Add(MdColumnAlignment.None);
        }
        return alignments;
    }

    private static IReadOnlyList<MdTableCell> BuildCells(List<string> raw, int columns)
    {
        var cells = new List<MdTableCell>(columns);
        for (int i = 0; i < columns; i++)
        {
            string value = i < raw.Count ? raw[i].Trim() : string.Empty;
            cells.Add(new MdTableCell(ParseInlines(value)));
        }
        return cells;
    }

    public static IReadOnlyList<MdInline> ParseInlines(string text)
    {
        // Automatic links are on for block text. The private overload turns them off inside link
        // labels so a label cannot hold a second link.
        return ParseInlines(text, allowAutomaticLinks: true);
    }

    private static IReadOnlyList<MdInline> ParseInlines(string text, bool allowAutomaticLinks)
    {
        var result = new List<MdInline>();
        if (string.IsNullOrEmpty(text))
            return result;

        var literal = new StringBuilder();
        // Consecutive plain characters build up here and become a single MdText. The buffer is
        // flushed before each non-text node so order is preserved.
        void FlushLiteral()
        {
            if (literal.Length > 0)
            {
                result.Add(new MdText(literal.ToString()));
                literal.Clear();
            }
        }

        int i = 0;
        int len = text.Length;
        while (i < len)
        {
            char c = text[i];

            if (c == '\n')
            {
                FlushLiteral();
                result.Add(new MdLineBreak());
                i++;
                continue;
            }

            // A backslash makes the next character literal, e.g. "\*x\*" gives the text "*x*". A
            // backslash at the very end is kept.
            if (c == '\\' && i + 1 < len)
            {
                literal.Append(text[i + 1]);
                i += 2;
                continue;
            }

            if (c == '`')
            {
                // A code span ends at the next backtick, and an unmatched backtick stays literal.
                // Content that looks like a file path, including a bare name such as
                // "Markdown.cs", is wrapped in a link whose label is the code.
                int end = text.IndexOf('`', i + 1);
                if (end > i)
                {
                    FlushLiteral();
                    string raw = text.Substring(i + 1, end - i - 1);
                    if (TryGetFileTarget(raw, allowBareFileName: true, out string rawFileTarget))
                        result.Add(new MdLink(new[] { new MdCode(raw) }, rawFileTarget));
                    else
                        result.Add(new MdCode(raw));
                    i = end + 1;
                    continue;
                }
                literal.Append(c);
                i++;
                continue;
            }

            if (c == '[')
            {
                if (TryParseLink(text, i, out var link, out int consumed))
                {
                    FlushLiteral();
                    result.Add(link);
                    i += consumed;
                    continue;
                }
                literal.Append(c);
                i++;
                continue;
            }

            if ((c == '*' || c == '_') && i + 1 < len && text[i + 1] == c)
            {
                string delim = new string(c, 2);
                if (CanOpenEmphasis(text, i, delim.Length, c))
                {
                    int end = IndexOfDelimiter(text, i + 2, delim);
                    if (end > i)
                    {
                        FlushLiteral();
                        string inner = text.Substring(i + 2, end - (i + 2));
                        result.Add(new MdBold(ParseInlines(inner, allowAutomaticLinks)));
                        i = end + 2;
                        continue;
                    }
                }

                // A "__" that fails to open bold is emitted whole so it is not retried as italic.
                // A failed "**" emits only one '*', so "**x*" gives "*" followed by italic "x".
                if (c == '_')
                {
                    literal.Append(delim);
                    i += 2;
                    continue;
                }

                literal.Append(c);
                i++;
                continue;
            }

            if (c == '~' && i + 1 < len && text[i + 1] == '~')
            {
                int end = IndexOfDelimiter(text, i + 2, "~~");
                if (end > i)
                {
                    FlushLiteral();
                    string inner = text.Substring(i + 2, end - (i + 2));
                    result.Add(new MdStrikethrough(ParseInlines(inner, allowAutomaticLinks)));
                    i = end + 2;
                    continue;
                }
                literal.Append(c);
                i++;
                continue;
            }

            if (c == '*' || c == '_')
            {
                if (CanOpenEmphasis(text, i, 1, c))
                {
                    int end = IndexOfDelimiter(text, i + 1, c.ToString());
                    if (end > i)
                    {
                        FlushLiteral();
                        string inner = text.Substring(i + 1, end - (i + 1));
                        result.Add(new MdItalic(ParseInlines(inner, allowAutomaticLinks)));
                        i = end + 1;
                        continue;
                    }
                }

                literal.Append(c);
                i++;
                continue;
            }

            // Automatic links are tried only at a token start, so a URL in the middle of a word
            // stays plain text.
            if (allowAutomaticLinks && IsTokenStart(text, i) && TryParseAutomaticLink(text, i, out var autoLink, out int autoConsumed))
            {
                FlushLiteral();
                result.Add(autoLink);
                i += autoConsumed;
                continue;
            }

            literal.Append(c);
            i++;
        }

        FlushLiteral();
        return result;
    }

    private static bool TryParseAutomaticLink(string text, int start, out MdLink link, out int consumed)
    {
        link = null;
        consumed = 0;
        int end = start;
        while (end < text.Length && !char.IsWhiteSpace(text[end]))
            end++;
        while (end > start && ".,;!?)]}>".IndexOf(text[end - 1]) >= 0)
            end--;
        if (end == start)
            return false;

        string raw = text.Substring(start, end - start);
        string target;
        if (raw.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
            raw.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            raw.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
        {
            target = raw;
        }
        else if (!TryGetFileTarget(raw, allowBareFileName: false, out target))
        {
            return false;
        }

        link = new MdLink(new[] { new MdText(raw) }, target);
        consumed = raw.Length;
        return true;
    }

    private static bool IsTokenStart(string text, int index)
    {
        // A token starts at the beginning of the text, after whitespace, or after an opening
        // bracket or quote.
        return index == 0 || char.IsWhiteSpace(text[index - 1]) || "<([{'\"".IndexOf(text[index - 1]) >= 0;
    }

    private static bool TryGetFileTarget(string value, bool allowBareFileName, out string target)
    {
        target = null;
        if (string.IsNullOrWhiteSpace(value) || value.IndexOfAny(new[] { '\r', '\n' }) >= 0)
            return false;

        string candidate = value.Trim();
        // A ":number" suffix is stripped only when the colon is past index 1, so a drive letter
        // such as "C:" is not taken for one. Example: "src/a.cs:42" gives "src/a.cs", and
        // "a.cs#L10" gives "a.cs".
        int colon = candidate.LastIndexOf(':');
        if (colon > 1 && int.TryParse(candidate.Substring(colon + 1), out _))
            candidate = candidate.Substring(0, colon); // trailing :number
        int lineMarker = candidate.LastIndexOf("#L", StringComparison.OrdinalIgnoreCase);
        if (lineMarker > 0 && int.TryParse(candidate.Substring(lineMarker + 2), out _))
            candidate = candidate.Substring(0, lineMarker);

        // An absolute path is "/x", "~/x" or "C:\x" / "C:/x"; HasContentBelowRoot rejects a bare
        // "/" or "~///".
        bool absolute = (candidate.StartsWith("/") && HasContentBelowRoot(candidate, 1)) ||
                        (candidate.StartsWith("~/") && HasContentBelowRoot(candidate, 2)) ||
                        (candidate.Length >= 3 && char.IsLetter(candidate[0]) && candidate[1] == ':' && (candidate[2] == '\\' || candidate[2] == '/'));
        // A relative path needs a separator and a dot, neither at index 0. A bare name needs a dot
        // after the first character and no separator.
        bool relativePath = !absolute && (candidate.IndexOf('/') > 0 || candidate.IndexOf('\\') > 0) && candidate.IndexOf('.') > 0;
        bool bareFile = allowBareFileName && candidate.IndexOfAny(new[] { '/', '\\' }) < 0 && candidate.IndexOf('.') > 0;
        if (!absolute && !relativePath && !bareFile)
            return false;

        target = candidate;
        return true;
    }

    private static bool HasContentBelowRoot(string candidate, int rootLength)
    {
        for (int i = rootLength; i < candidate.Length; i++)
            if (candidate[i] != '/' && candidate[i] != '\\')
                return true;
        return false;
    }

    private static int IndexOfDelimiter(string text, int from, string delim)
    {
        int j = from;
        int len = text.Length;
        while (j < len)
        {
            char ch = text[j];
            // Escaped characters and whole code spans are skipped so delimiters inside them cannot
            // close. An unclosed backtick means no closer is found at all.
            if (ch == '\\')
            {
                j += 2;
                continue;
            }
            if (ch == '`')
            {
                int end = text.IndexOf('`', j + 1);
                if (end < 0)
                    return -1;
                j = end + 1;
                continue;
            }
            // The first match wins, so "**a**b**" closes after "a". Underscore closers must also
            // pass the flanking test.
            if (ch == delim[0])
            {
                if (delim.Length == 1 || (j + 1 < len && text[j + 1] == delim[1]))
                {
                    if (CanCloseEmphasis(text, j, delim.Length, delim[0]))
                        return j;
                }
            }
            j++;
        }
        return -1;
    }

    private static bool CanOpenEmphasis(string text, int index, int length, char marker)
    {
        // Asterisks may always open. An underscore must be left-flanking and, if it is also
        // right-flanking, must follow punctuation. That keeps "snake_case_name" literal, because
        // each '_' sits between letters and is flanking on both sides.
        if (marker != '_')
            return true;

        GetFlanking(text, index, length, out bool left, out bool right, out bool before, out _);
        return left && (!right || before);
    }

    private static bool CanCloseEmphasis(string text, int index, int length, char marker)
    {
        if (marker != '_')
            return true;

        GetFlanking(text, index, length, out bool left, out bool right, out _, out bool after);
        return right && (!left || after);
    }

    private static void GetFlanking(string text, int index, int length, out bool leftFlanking, out bool rightFlanking, out bool beforePunctuation, out bool afterPunctuation)
    {
        // The edges of the text count as whitespace on either side of the run.
        bool before = index == 0 || char.IsWhiteSpace(text[index - 1]);
        bool after = index + length >= text.Length || char.IsWhiteSpace(text[index + length]);
        beforePunctuation = index > 0 && IsPunctuation(text[index - 1]);
        afterPunctuation = index + length < text.Length && IsPunctuation(text[index + length]);
        // These are CommonMark-style left and right flanking tests, using IsPunctuation below.
        leftFlanking = !after && (!afterPunctuation || before || beforePunctuation);
        rightFlanking = !before && (!beforePunctuation || after || afterPunctuation);
    }

    private static bool IsPunctuation(char c)
    {
        // Symbols such as '$' or '+' count as punctuation for the flanking tests.
        return char.IsPunctuation(c) || char.IsSymbol(c);
    }

    private static bool TryParseLink(string text, int start, out MdLink link, out int consumed)
    {
        link = null;
        consumed = 0;
        int len = text.Length;
        // The label runs to the first ']' and must be followed directly by '('; the destination
        // runs to the first ')' after it. If any part is missing the method returns false, and the
        // '[' is emitted as literal text.
        int closeBracket = text.IndexOf(']', start + 1);
        if (closeBracket < 0)
            return false;
        if (closeBracket + 1 >= len || text[closeBracket + 1] != '(')
            return false;
        int closeParen = text.IndexOf(')', closeBracket + 2);
        if (closeParen < 0)
            return false;

        string label = text.Substring(start + 1, closeBracket - start - 1);
        string dest = text.Substring(closeBracket + 2, closeParen - closeBracket - 2).Trim();

        string url = dest;
        string title = null;
        if (dest.Length > 0)
        {
            // A title needs a final quote and a matching earlier quote preceded by whitespace. For
            // example, x.com "Home" gives the URL "x.com" and the title "Home".
            char q = dest[dest.Length - 1];
            if (q == '"' || q == '\'')
            {
                int open = dest.LastIndexOf(q, dest.Length - 2);
                if (open > 0 && char.IsWhiteSpace(dest[open - 1]))
                {
                    title = dest.Substring(open + 1, dest.Length - open - 2);
                    url = dest.Substring(0, open).Trim();
                }
            }
        }

        link = new MdLink(ParseInlines(label, allowAutomaticLinks: false), url, title);
        // consumed spans from '[' through ')' so the caller resumes after the whole link.
        consumed = closeParen - start + 1;
        return true;
    }
}
