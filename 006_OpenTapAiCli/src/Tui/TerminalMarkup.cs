/*
 * Converts a small bracket markup, such as "[bold red]text[/]", into ANSI SGR text. ToAnsi scans
 * the input once and keeps a stack of TextStyle values. An opening tag pushes the current style
 * and layers ParseStyle's result on top, "[/]" pops back, and each change emits a reset followed
 * by the new style's SGR. RenderLines and WriteLine build on ToAnsi, and malformed markup raises
 * FormatException.
 */
using System.Globalization;
using System.Text;

namespace OpenTap.Ai.Cli.Tui;

/// <summary>Small Rich-style markup subset translated into ANSI text.</summary>
public static class TerminalMarkup
{
    private readonly record struct TextStyle(int Attributes = 0, string? Foreground = null, string? Background = null)
    {
        public string Sgr
        {
            get
            {
                var parts = new List<string>();
                // Attributes is a bit set: 1 bold, 2 dim, 4 italic, 8 underline, mapped to SGR 1
                // to 4. A style with no attributes or colours yields an empty string.
                if ((Attributes & 1) != 0) parts.Add("1");
                if ((Attributes & 2) != 0) parts.Add("2");
                if ((Attributes & 4) != 0) parts.Add("3");
                if ((Attributes & 8) != 0) parts.Add("4");
                if (Foreground is not null) parts.Add(Foreground);
                if (Background is not null) parts.Add(Background);
                return parts.Count == 0 ? "" : "\x1b[" + string.Join(';', parts) + "m";
            }
        }
    }

    /// <summary>
    /// Strips ANSI codes and doubles every bracket, so ToAnsi prints the text literally.
    /// </summary>
    public static string Escape(string text) => TextMeasure.StripAnsi(text)
        .Replace("[", "[[")
        .Replace("]", "]]");

    public static string ToAnsi(string markup)
    {
        var output = new StringBuilder(markup.Length);
        var stack = new Stack<TextStyle>();
        var current = new TextStyle();
        for (var i = 0; i < markup.Length;)
        {
            var ch = markup[i];
            if (ch == '\x1b')
            {
                // Escape sequences already in the input are dropped, not copied.
                i = TextMeasure.SkipEscape(markup, i);
                continue;
            }
            // The CR of a CRLF pair is skipped so the pair becomes one line break. Other control
            // characters except tab are dropped further down.
            if (ch is '\r' && i + 1 < markup.Length && markup[i + 1] == '\n')
            {
                i++;
                continue;
            }
            if (ch == '\n')
            {
                // Reset styling before the line break and reapply it on the next line.
                if (current != default)
                    output.Append("\x1b[0m");
                output.Append('\n');
                output.Append(current.Sgr);
                i++;
                continue;
            }
            if (char.IsControl(ch) && ch != '\t')
            {
                i++;
                continue;
            }
            // Doubled brackets are literals. A single ']' outside a tag is also copied as it is.
            if ((ch is '[' or ']') && i + 1 < markup.Length && markup[i + 1] == ch)
            {
                output.Append(ch);
                i += 2;
                continue;
            }
            if (ch != '[')
            {
                output.Append(ch);
                i++;
                continue;
            }
            var end = markup.IndexOf(']', i + 1);
            if (end < 0)
                throw new FormatException("Unclosed style tag. Escape literal brackets.");
            var tag = markup[(i + 1)..end];
            // A reset clears the old style before each tag. Nested tags inherit, so
            // "[bold][red]x[/]y[/]" renders x in bold red and y in bold alone.
            if (current != default)
                output.Append("\x1b[0m");
            if (tag == "/")
            {
                if (!stack.TryPop(out current))
                    throw new FormatException("Unexpected closing style tag.");
            }
            else
            {
                stack.Push(current);
                current = ParseStyle(tag, current);
            }
            output.Append(current.Sgr);
            i = end + 1;
        }
        // A span left open at the end is an error, as are an unclosed '[' and a surplus '[/]'.
        if (stack.Count > 0)
            throw new FormatException("Unclosed style span.");
        return output.ToString();
    }

    public static string[] RenderLines(string markup, int width)
    {
        width = Math.Max(1, width);
        // The width is at least 1, and each wrapped line is truncated again to that width.
        return TextMeasure.WrapTextWithAnsi(ToAnsi(markup), width)
            .Select(line => TextMeasure.TruncateToWidth(line, width, true, true))
            .ToArray();
    }

    /// <summary>
    /// Colour is used only when output is not redirected, NO_COLOR is unset or empty, and TERM is
    /// not "dumb". Otherwise the ANSI is stripped after parsing, so markup errors still throw.
    /// </summary>
    public static void WriteLine(string markup) => WriteLine(
        Console.Out,
        markup,
        !Console.IsOutputRedirected
        && SupportsColor(Environment.GetEnvironmentVariable("NO_COLOR"), Environment.GetEnvironmentVariable("TERM")));

    internal static bool SupportsColor(string? noColor, string? term) =>
        string.IsNullOrEmpty(noColor) && !string.Equals(term, "dumb", StringComparison.OrdinalIgnoreCase);

    internal static void WriteLine(TextWriter writer, string markup, bool color)
    {
        var ansi = ToAnsi(markup);
        writer.WriteLine(color ? ansi : TextMeasure.StripAnsi(ansi));
    }

    private static TextStyle ParseStyle(string tag, TextStyle style)
    {
        var tokens = tag.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length == 0)
            throw new FormatException("Empty style tag.");
        for (var i = 0; i < tokens.Length; i++)
        {
            var token = tokens[i];
            var attribute = token switch { "bold" => 1, "dim" => 2, "italic" => 4, "underline" => 8, _ => 0 };
            if (attribute != 0)
                style = style with { Attributes = style.Attributes | attribute };
            else if (token == "on")
            {
                // The token "on" takes the next token as the background colour. Any other unknown
                // word is read as a foreground colour, and later colours override earlier ones.
                if (++i == tokens.Length)
                    throw new FormatException("Missing background colour.");
                style = style with { Background = Color(tokens[i], true) };
            }
            else
                style = style with { Foreground = Color(token, false) };
        }
        return style;
    }

    private static string Color(string token, bool background)
    {
        var plane = background ? "48" : "38";
        // For example, "#ff8000" parses to 0xFF8000 and gives the 24-bit form "38;2;255;128;0".
        if (token.Length == 7 && token[0] == '#'
            && int.TryParse(token.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var hex))
            return $"{plane};2;{hex >> 16};{(hex >> 8) & 0xff};{hex & 0xff}";
        // Colour names map to 256-colour palette indexes, so "red" gives "38;5;9" and "on blue"
        // gives "48;5;12".
        var index = token switch
        {
            "black" => 0, "red" => 9, "green" => 2, "yellow" => 11,
            "blue" => 12, "magenta" => 13, "cyan" => 14, "white" => 15,
            _ => -1
        };
        if (index < 0)
            throw new FormatException("Unsupported style colour '" + token + "'.");
        return $"{plane};5;{index}";
    }
}
