/*
 * Turns source code into a wrapping Text component whose lines are coloured by a highlighter. The
 * constructor escapes the code and converts it to terminal text straight away, but highlighting
 * waits behind a Lazy until the first Render. Style converts each highlighted run into bracket
 * markup and then into ANSI. Any line the highlighter disagrees on, and any failure, falls back to
 * the unstyled text.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace OpenTap.Ai.Cli.Tui.Components;

/// <summary>Fenced or file-backed code rendered through the selected syntax theme.</summary>
public sealed class CodeBlock : IComponent
{
    private readonly Lazy<Text> _text;

    /// <summary>Create a syntax-highlighted code component.</summary>
    public CodeBlock(string code, string? filePath = null)
        : this(code, filePath, Highlighters.Highlight)
    {
    }

    /// <summary>
    /// The highlighter can be injected; the public constructor passes Highlighters.Highlight.
    /// </summary>
    internal CodeBlock(string code, string? filePath,
        Func<string, string?, IReadOnlyList<HlLine>?> highlight)
    {
        // Escaping first stops brackets in the source from being read as markup. Line endings
        // become \n because Style splits on that character.
        string escaped = TerminalMarkup.ToAnsi(TerminalMarkup.Escape(code))
            .ReplaceLineEndings("\n");
        _text = new(() => new Text(Style(escaped, filePath, highlight), wrap: true));
    }

    /// <inheritdoc />
    public string[] Render(int width) => _text.Value.Render(width);

    /// <inheritdoc />
    public void Invalidate()
    {
        // Only a Text that has already been built is invalidated, so Invalidate never starts the
        // highlighting work.
        if (_text.IsValueCreated)
            _text.Value.Invalidate();
    }

    private static string Style(
        string code, string? filePath,
        Func<string, string?, IReadOnlyList<HlLine>?> highlight)
    {
        // An exception from the highlighter or from the markup conversion returns the unstyled
        // code.
        try
        {
            var lines = highlight(code, filePath);
            // A null result means no highlighting applies, so the text is returned unchanged.
            if (lines is null)
                return code;
            string[] plainLines = code.Split('\n');
            var styled = new List<string>(plainLines.Length);
            for (int index = 0; index < plainLines.Length; index++)
            {
                // A line is styled only when the highlighter produced it and its plain text equals
                // the line passed in. Otherwise the unstyled line is kept, so a mismatch never
                // changes the content.
                if (index >= lines.Count || lines[index].PlainText != plainLines[index])
                {
                    styled.Add(plainLines[index]);
                    continue;
                }
                var line = new StringBuilder();
                foreach (var run in lines[index].Runs)
                {
                    var styles = new List<string>();
                    if (run.Fg is { } fg)
                        styles.Add($"#{fg & 0xffffff:x6}");
                    if (run.Bold) styles.Add("bold");
                    if (run.Italic) styles.Add("italic");
                    if (run.Underline) styles.Add("underline");
                    // Run text is escaped before it is wrapped in [styles]text[/] markup, so its
                    // own brackets stay literal.
                    string escaped = TerminalMarkup.Escape(run.Text);
                    if (styles.Count == 0)
                        line.Append(escaped);
                    else
                        line.Append('[').AppendJoin(' ', styles).Append(']')
                            .Append(escaped).Append("[/]");
                }
                styled.Add(TerminalMarkup.ToAnsi(line.ToString()));
            }
            return string.Join('\n', styled);
        }
        catch { return code; }
    }
}
