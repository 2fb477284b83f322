/*
 * Scans the text once from left to right. At each position it tries a code span, then `**` bold,
 * then `*` italic, then `__` bold, and copies the character when none of them closes. Each matched
 * span's inner text is escaped as a whole and is not formatted further, so nested markers come out
 * literally. Bare brackets in plain text are doubled so Spectre shows them instead of parsing them
 * as tags.
 */
using OpenTap.Ai.Cli.Tui;

namespace OpenTap.Ai.Cli;

/// <summary>
/// Inline markdown rendering for the terminal, kept separate so the formatting rules can be
/// unit tested without an interactive terminal session.
/// </summary>
public static class MarkdownRenderer
{
    /// <summary>Formats inline markdown — code spans, bold, italic — into Spectre markup.</summary>
    public static string FormatInlineMarkdown(string text)
    {
        var sb = new System.Text.StringBuilder();

        var i = 0;
        while (i < text.Length)
        {
            // ---- `Code` --------------------------------------------------

            if (text[i] == '`')
            {
                var close = text.IndexOf('`', i + 1);
                // IndexOf returns -1 when no closing backtick exists, so an unclosed backtick
                // falls through to the plain copy; "``" yields an empty cyan span.
                if (close > i)
                {
                    var code = text[(i + 1)..close];
                    sb.Append("[cyan]").Append(TerminalMarkup.Escape(code)).Append("[/]");
                    i = close + 1;
                    continue;
                }
            }

            // ---- **Bold** ------------------------------------------------

            if (i + 1 < text.Length && text[i] == '*' && text[i + 1] == '*')
            {
                var close = text.IndexOf("**", i + 2, StringComparison.Ordinal);
                // The search starts after the opener, so "****" matches with close = i + 2 and
                // produces an empty bold span.
                if (close > i)
                {
                    var bold = text[(i + 2)..close];
                    sb.Append("[bold]").Append(TerminalMarkup.Escape(bold)).Append("[/]");
                    i = close + 2;
                    continue;
                }
            }

            // ---- *Italic* ------------------------------------------------

            if (text[i] == '*' && i + 1 < text.Length && text[i + 1] != '*')
            {
                var close = text.IndexOf('*', i + 1);
                // A closing star that starts "**" is rejected, so for "*a**" the first star is
                // copied literally.
                if (close > i && (close + 1 >= text.Length || text[close + 1] != '*'))
                {
                    var italic = text[(i + 1)..close];
                    sb.Append("[italic]").Append(TerminalMarkup.Escape(italic)).Append("[/]");
                    i = close + 1;
                    continue;
                }
            }

            // ---- __Bold__ ------------------------------------------------

            if (i + 1 < text.Length && text[i] == '_' && text[i + 1] == '_')
            {
                // Only doubled underscores are handled, so single underscores, as in snake_case
                // names, pass through unchanged.
                var close = text.IndexOf("__", i + 2, StringComparison.Ordinal);
                if (close > i)
                {
                    var bold = text[(i + 2)..close];
                    sb.Append("[bold]").Append(TerminalMarkup.Escape(bold)).Append("[/]");
                    i = close + 2;
                    continue;
                }
            }

            // ---- Otherwise: copy the char, escaping markup brackets. -----

            sb.Append(text[i] switch
            {
                '[' => "[[",
                ']' => "]]",
                var ch => ch.ToString()
            });
            i++;
        }

        return sb.ToString();
    }
}
