using System.Text;
using Wcwidth;

namespace OpenTap.Ai.Cli.Tui;

/// <summary>ANSI-aware text measurement and wrapping. An SGR state machine (plus OSC/APC skipping)
/// makes every function escape-aware, so styled text flows exactly like plain text.</summary>
public static class TextMeasure
{
    /// <summary>Removes SGR sequences (and other escapes) from a string - safe for regular expressions.</summary>
    public static string StripAnsi(string s)
    {
        // Returns the same instance when there is no ESC; null and empty come back unchanged.
        if (string.IsNullOrEmpty(s) || s.IndexOf('\x1b') < 0)
            return s;
        var sb = new StringBuilder(s.Length);
        int i = 0;
        while (i < s.Length)
        {
            char c = s[i];
            // A lone ESC as the last character has nothing to introduce, so it is kept as an
            // ordinary character.
            if (c == '\x1b' && i + 1 < s.Length)
                i = SkipEscape(s, i);
            else
            {
                sb.Append(c);
                i++;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Makes arbitrary captured output (a program, a log) safe to render in SGR-state-machine mode:
    /// <c>\r</c> overwrites the line from column 0 (keeps only the last segment), SGR sequences are
    /// kept verbatim, and other escapes (cursor moves, screen clears) and control characters are dropped.
    /// </summary>
    public static string SanitizeOutput(string s)
    {
        if (string.IsNullOrEmpty(s))
            return s;
        var sb = new StringBuilder(s.Length);
        foreach (var line in s.Split('\n'))
        {
            // Only the last non-empty carriage-return segment survives, e.g. "50%\r100%" becomes
            // "100%", and "text\r" from a CRLF ending stays "text".
            var segment = line.Split('\r').LastOrDefault(x => x.Length > 0) ?? "";
            int i = 0;
            while (i < segment.Length)
            {
                char c = segment[i];
                if (c == '\x1b')
                {
                    int end = SkipEscape(segment, i);
                    // Keep only genuine SGR sequences (ESC [ params m); drop mode changes and title sets.
                    if (end - i >= 3 && segment[i + 1] == '[' && segment[end - 1] == 'm')
                        sb.Append(segment, i, end - i);
                    i = end;
                }
                else
                {
                    // Tabs are kept for ExpandTabs; every other control character is dropped.
                    if (c == '\t' || !char.IsControl(c))
                        sb.Append(c);
                    i++;
                }
            }

            // Split always yields at least one line, so at least one newline is appended and the
            // trailing decrement cannot underflow.
            sb.Append('\n');
        }

        // Drop the newline appended after the last line.
        sb.Length--;
        return sb.ToString();
    }

    /// <summary>
    /// Returns the index just past the escape, always greater than i, so callers' loops always
    /// advance. An unterminated CSI, OSC or string sequence consumes the rest of the input.
    /// </summary>
    internal static int SkipEscape(string s, int i)
    {
        if (i + 1 >= s.Length)
            return i + 1;
        char next = s[i + 1];
        switch (next)
        {
            case '[': // CSI: params then a final byte in @..~
                int j = i + 2;
                while (j < s.Length && (s[j] < '@' || s[j] > '~'))
                    j++;
                return j >= s.Length ? j : j + 1;
            case ']': // OSC: terminated by BEL or ESC \
                int k = i + 2;
                while (k < s.Length)
                {
                    if (s[k] == '\a') return k + 1;
                    if (s[k] == '\x1b' && k + 1 < s.Length && s[k + 1] == '\\') return k + 2;
                    k++;
                }

                return k;
            // The cursor marker is an APC string ending in BEL, so it is skipped here and measures
            // as zero width.
            case 'P': case 'X': case '^': case '_': // DCS/SOS/PM/APC strings
                int m = i + 2;
                while (m < s.Length)
                {
                    if (s[m] == '\a') return m + 1;
                    if (s[m] == '\x1b' && m + 1 < s.Length && s[m + 1] == '\\') return m + 2;
                    m++;
                }

                return m;
            default: // Two-byte escapes (ESC ( B, ESC 7, ...)
                // Consumes exactly ESC plus the one following character.
                return i + 2;
        }
    }

    /// <summary>Tabs have no intrinsic terminal advance, so render a fixed eight-column tab stop.</summary>
    public static string ExpandTabs(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('\t') < 0)
            return text;
        var result = new StringBuilder(text.Length);
        int column = 0;
        for (int i = 0; i < text.Length;)
        {
            char c = text[i];
            if (c == '\x1b')
            {
                int end = SkipEscape(text, i);
                result.Append(text, i, end - i);
                i = end;
            }
            else if (c == '\t')
            {
                // Stops fall every eight columns: from column 3 the tab adds 5 spaces, from column
                // 8 it adds a full 8.
                int advance = 8 - column % 8;
                result.Append(' ', advance);
                column += advance;
                i++;
            }
            else if (c == '\n' || c == '\r')
            {
                result.Append(c);
                column = 0;
                i++;
            }
            else
            {
                // This counts UTF-16 units (2 for a surrogate pair); display columns come from
                // RuneWidth.
                int width = char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]) ? 2 : 1;
                int codePoint = width == 2 ? char.ConvertToUtf32(c, text[i + 1]) : c;
                result.Append(text, i, width);
                // The column advances by display width, so a double-width character moves the next
                // tab stop by two.
                column += RuneWidth(codePoint);
                i += width;
            }
        }

        return result.ToString();
    }

    /// <summary>Terminal column width of a Unicode scalar value (never negative).</summary>
    public static int RuneWidth(int codePoint)
        => Math.Max(0, UnicodeCalculator.GetWidth(codePoint, (Unicode)20));

    /// <summary>Visible width of a string, ignoring ANSI escape sequences.</summary>
    public static int VisibleWidth(string s)
    {
        if (string.IsNullOrEmpty(s))
            return 0;
        int width = 0;
        for (int i = 0; i < s.Length;)
        {
            char c = s[i];
            if (c == '\x1b')
            {
                i = SkipEscape(s, i);
                continue;
            }

            int rune;
            if (char.IsHighSurrogate(c) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
            {
                rune = char.ConvertToUtf32(c, s[i + 1]);
                i += 2;
            }
            else
            {
                rune = c;
                i++;
            }

            width += RuneWidth(rune);
        }

        return width;
    }

    /// <summary>
    /// Truncates to a visible width. Unless <paramref name="strict"/> is set, a double-width character
    /// straddling the limit is replaced by a single space.
    /// </summary>
    public static string TruncateToWidth(string s, int width, bool strict = false, bool resetStyle = true)
    {
        if (width <= 0)
            return "";
        // Text that already fits is returned as is, with no reset appended.
        if (VisibleWidth(s) <= width)
            return s;
        var sb = new StringBuilder(s.Length);
        int current = 0, i = 0;
        bool hadAnsi = false;
        while (i < s.Length)
        {
            char c = s[i];
            if (c == '\x1b')
            {
                int end = SkipEscape(s, i);
                sb.Append(s, i, end - i);
                hadAnsi = true;
                i = end;
                continue;
            }

            int rune, size;
            if (char.IsHighSurrogate(c) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
            {
                rune = char.ConvertToUtf32(c, s[i + 1]);
                size = 2;
            }
            else
            {
                rune = c;
                size = 1;
            }

            int w = RuneWidth(rune);
            if (current + w > width)
            {
                // Example: width 5, current 4, next rune 2 wide gives a trailing space and exactly
                // 5 columns; strict mode stops at 4.
                if (w == 2 && current < width && !strict)
                {
                    // The double-width rune straddles the boundary: substitute one space.
                    sb.Append(' ');
                    current += 1;
                }

                break;
            }

            sb.Append(s, i, size);
            current += w;
            i += size;
        }

        // The reset is added only if an escape was copied before the cut, so plain text stays
        // plain.
        if (hadAnsi && resetStyle)
            sb.Append("\x1b[0m");
        return sb.ToString();
    }

    /// <summary>Pads or truncates (reset-styled) to exactly the given visible width.</summary>
    public static string FitToWidth(string s, int width)
    {
        if (width <= 0)
            return "";
        int w = VisibleWidth(s);
        if (w == width)
            return s;
        if (w > width)
            return TruncateToWidth(s, width);
        // Padding goes after any trailing escapes, so the spaces take whatever style is still
        // open.
        return s + new string(' ', width - w);
    }

    /// <summary>
    /// Word-wraps text to a width, carrying SGR styling across line breaks (open styles are re-emitted
    /// at the start of each new line and reset at the end of wrapped lines).
    /// </summary>
    public static List<string> WrapTextWithAnsi(string text, int width)
    {
        var result = new List<string>();
        if (width <= 0)
        {
            result.Add("");
            return result;
        }

        // Tabs are expanded before splitting; ExpandTabs restarts its column at each newline, so
        // stops are per line.
        foreach (var line in SplitLines(ExpandTabs(text)))
        {
            if (VisibleWidth(line) <= width)
            {
                result.Add(line);
                continue;
            }

            WrapSingleLine(line, width, result);
        }

        if (result.Count == 0)
            result.Add("");
        return result;
    }

    /// <summary>
    /// A trailing newline yields a final empty line; CRLF counts as one break, and a lone CR stays
    /// in the text.
    /// </summary>
    private static IEnumerable<string> SplitLines(string text)
    {
        int start = 0;
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] == '\n')
            {
                int end = i;
                if (end > start && text[end - 1] == '\r')
                    end--;
                yield return text.Substring(start, end - start);
                start = i + 1;
            }
        }

        yield return text.Substring(start);
    }

    private static void WrapSingleLine(string line, int width, List<string> output)
    {
        // An empty end style means no SGR was open, so no reset is needed.
        void Emit(string text, string endStyle)
        {
            // Reset only if the line actually ended with styling open.
            output.Add(endStyle.Length > 0 ? text + "\x1b[0m" : text);
        }

        var current = new StringBuilder();
        int currentWidth = 0;
        // Word-boundary bookkeeping: offset after the last space, and the styling at that point.
        int lastSpaceEnd = -1;
        // wordBreakStyle holds only the latest non-reset SGR sequence, not an accumulation of
        // them. styleAtBreak is that value as it stood at the last space.
        string wordBreakStyle = "", styleAtBreak = "";
        int i = 0;
        while (i < line.Length)
        {
            char c = line[i];
            if (c == '\x1b')
            {
                int end = SkipEscape(line, i);
                string esc = line.Substring(i, end - i);
                current.Append(esc);
                wordBreakStyle = UpdateSgr(wordBreakStyle, esc);
                i = end;
                continue;
            }

            int size, rune;
            if (char.IsHighSurrogate(c) && i + 1 < line.Length && char.IsLowSurrogate(line[i + 1]))
            {
                rune = char.ConvertToUtf32(c, line[i + 1]);
                size = 2;
            }
            else
            {
                rune = c;
                size = 1;
            }

            int w = RuneWidth(rune);
            // This only happens when width is 1; the rune is then counted as one column.
            bool forcedWide = w > width; // a double-width char that can never fit in the width
            if (forcedWide)
                w = 1;

            if (currentWidth + w > width)
            {
                // Example: width 10, "hello world" overflows at 'd'. "hello" is emitted, and
                // "worl" carries over at width 4.
                if (lastSpaceEnd > 0)
                {
                    var all = current.ToString();
                    Emit(all.Substring(0, lastSpaceEnd).TrimEnd(), styleAtBreak);
                    string carried = all.Substring(lastSpaceEnd);
                    current.Clear();
                    current.Append(styleAtBreak).Append(carried);
                    // Width is measured on the carried text alone; the re-emitted style prefix
                    // adds no columns.
                    currentWidth = VisibleWidth(carried);
                    lastSpaceEnd = -1;
                }

                // Either there was no space, or the carried word is still too long: break
                // mid-word.
                if (currentWidth + w > width)
                {
                    Emit(current.ToString(), wordBreakStyle);
                    current.Clear();
                    current.Append(wordBreakStyle);
                    currentWidth = 0;
                    lastSpaceEnd = -1;
                }
            }

            if (forcedWide)
                current.Append(' '); // substitute single space for the over-wide character
            else
                current.Append(line, i, size);
            currentWidth += w;
            // Only U+0020 is a break point; other whitespace never splits a line.
            if (rune == ' ')
            {
                // This is an offset into current, including escapes, so the Substring cut lands
                // just after the space.
                lastSpaceEnd = current.Length;
                styleAtBreak = wordBreakStyle;
            }

            i += size;
        }

        // Ensures at least one line is emitted even when nothing remains.
        if (current.Length > 0 || output.Count == 0)
            Emit(current.ToString(), wordBreakStyle);
    }

    private static string UpdateSgr(string current, string esc)
    {
        if (esc.Length >= 3 && esc[1] == '[' && esc[^1] == 'm')
        {
            // Only "ESC[m" and "ESC[0m" clear the state; any other SGR, including one that starts
            // with 0, replaces it wholesale.
            var p = esc.Substring(2, esc.Length - 3);
            if (p.Length == 0 || p == "0")
                return "";
            return esc;
        }

        return current;
    }
}
