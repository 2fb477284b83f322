/*
 * Supplies box-drawing glyph sets for borders. Each static preset builds a fresh instance, so a
 * caller can overwrite fields on it without changing later reads.
 */
namespace OpenTap.Ai.Cli.Tui.Components;

/// <summary>Which set of box-drawing characters to use. All values are single-width glyphs.</summary>
public sealed class BorderChars
{
    /// <summary>
    /// Rounded keeps every field initializer unchanged, while Square and Heavy replace all eight
    /// fields.
    /// </summary>
    public static BorderChars Rounded => new();
    public static BorderChars Square => new() { TopLeft = "┌", TopRight = "┐", BottomLeft = "└", BottomRight = "┘", Horizontal = "─", Vertical = "│", TopTee = "┬", BottomTee = "┴" };
    public static BorderChars Heavy => new() { TopLeft = "┏", TopRight = "┓", BottomLeft = "┗", BottomRight = "┛", Horizontal = "━", Vertical = "┃", TopTee = "┳", BottomTee = "┻" };

    public string TopLeft = "╭", TopRight = "╮", BottomLeft = "╰", BottomRight = "╯";
    public string Horizontal = "─", Vertical = "│";
    public string TopTee = "┬", BottomTee = "┴";
}
