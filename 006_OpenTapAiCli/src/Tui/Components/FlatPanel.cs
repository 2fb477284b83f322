/*
 * Renders a tinted, full-width panel as an array of terminal lines, and caches the last result.
 * The lines are an optional top edge, vertical padding rows, a title row or rows, the child
 * container's lines and a bottom edge. FlatPanelTheme derives the tint from the terminal
 * background. TerminalCapabilities decides whether the edges are half-block glyphs or plain tinted
 * rows. Each render builds a PanelKey from every input. If it equals the stored key, the stored
 * PanelRender is returned without rebuilding. Add, Clear and Invalidate drop the key, so the next
 * render rebuilds.
 */
using System.Text;

namespace OpenTap.Ai.Cli.Tui.Components;

/// <summary>
/// Full-width, tinted, flat panel: a title bar and a body.
/// The last render is cached and reused while its inputs stay the same.
/// </summary>
public sealed class FlatPanel : IComponent
{
    private readonly Container _content = new();
    /// <summary>
    /// Guards _cachedKey and _cached together, so a reader never pairs one render's key with
    /// another render's lines.
    /// </summary>
    private readonly object _sync = new();
    private PanelKey? _cachedKey;
    private PanelRender _cached;

    public int PaddingX { get; set; } = 1;
    public int PaddingY { get; set; }
    public FlatPanelVariant Variant { get; set; }
    public bool HalfTopEdge { get; set; } = true;
    public bool HalfBottomEdge { get; set; } = true;
    public string? Title { get; set; }
    public string? Subtitle { get; set; }
    public string TitleSgr { get; set; } = "\u001B[36;1m";
    public string SubtitleSgr { get; set; } = "\u001B[2m";
    public Container Content => _content;

    public void Add(IComponent child)
    {
        _content.Add(child);
        Invalidate();
    }

    public void Clear()
    {
        _content.Clear();
        Invalidate();
    }

    public void Invalidate()
    {
        // Clearing only the key is enough to force a rebuild, because the cache is used only when
        // the key matches.
        lock (_sync) _cachedKey = null;
        _content.Invalidate();
    }

    /// <summary>
    /// A plain render has no prefix or suffix and is always expanded, so the body content is
    /// included.
    /// </summary>
    public string[] Render(int width) => RenderPanel(Math.Max(1, width), null, null).Lines;

    /// <summary>
    /// When collapsed, the child container is not rendered and the title is forced onto a single
    /// row.
    /// </summary>
    internal PanelRender RenderHeader(int width, string? prefix, string? suffix, bool expanded, string? titleIcon = null)
        => RenderPanel(Math.Max(1, width), prefix, suffix, expanded, titleIcon);

    private PanelRender RenderPanel(int width, string? prefix, string? suffix, bool expanded = true, string? titleIcon = null)
    {
        // Padding is taken off both sides; a negative PaddingX counts as 0. For example, width 40
        // with PaddingX 1 gives 38 content cells, and the result never drops below 1.
        var contentWidth = Math.Max(1, width - 2 * Math.Max(0, PaddingX));
        var style = FlatPanelTheme.For(Variant);
        var content = expanded ? _content.Render(contentWidth) : null;
        // The content array is compared by reference in PanelKey.Equals. A cached render is
        // therefore reused only when the container returns the same array instance as before.
        var key = new PanelKey(width, prefix, suffix, expanded, titleIcon, Title, Subtitle, TitleSgr, SubtitleSgr,
            style, PaddingX, PaddingY, HalfTopEdge, HalfBottomEdge, TerminalCapabilities.SupportsHalfBlockEdges, content);
        lock (_sync)
        {
            // Content has already been rendered above even when this cache hit returns, because it
            // is part of the key.
            if (_cachedKey is { } cachedKey && cachedKey.Equals(key)) return _cached;
        }

        var rows = new List<string>();
        if (HalfTopEdge) rows.Add(BuildEdge(width, '▄', style, key.HalfBlocks));
        for (var i = 0; i < PaddingY; i++) rows.Add(FrameLine("", contentWidth, width, style));

        // This is the index of the first title row. With a half top edge and PaddingY 1, it is 2.
        var headerRow = rows.Count;
        if (prefix is not null || !string.IsNullOrWhiteSpace(Title) || !string.IsNullOrWhiteSpace(Subtitle))
        {
            var titleLine = prefix + BuildTitle(titleIcon);
            // The suffix is shown dim after a " · " separator and only when it is not blank.
            if (!string.IsNullOrWhiteSpace(suffix)) titleLine += "\u001B[2m · " + suffix + "\u001B[0m";

            if (expanded)
            {
                foreach (var wrapped in TextMeasure.WrapTextWithAnsi(titleLine, contentWidth))
                    rows.Add(FrameLine(wrapped, contentWidth, width, style));
            }
            else
            {
                // A collapsed title must fit in one row. Line endings become spaces and tabs are
                // expanded before measuring.
                titleLine = TextMeasure.ExpandTabs(titleLine.ReplaceLineEndings(" "));
                if (TextMeasure.VisibleWidth(titleLine) > contentWidth)
                    titleLine = TextMeasure.TruncateToWidth(titleLine, contentWidth - 1, resetStyle: false) + "…\u001B[0m";
                rows.Add(FrameLine(titleLine, contentWidth, width, style));
            }
        }
        // This is zero when neither prefix, title nor subtitle produced a row.
        var headerRows = rows.Count - headerRow;

        if (content is not null)
            foreach (var line in content) rows.Add(FrameLine(line, contentWidth, width, style));

        for (var i = 0; i < PaddingY; i++) rows.Add(FrameLine("", contentWidth, width, style));
        if (HalfBottomEdge) rows.Add(BuildEdge(width, '▀', style, key.HalfBlocks));
        var result = new PanelRender(rows.ToArray(), headerRow, headerRows);
        lock (_sync)
        {
            _cached = result;
            _cachedKey = key;
        }
        return result;
    }

    private string BuildTitle(string? titleIcon)
    {
        var sb = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(Title))
        {
            var title = Title!;
            if (titleIcon is not null)
                title = titleIcon + title[(char.IsHighSurrogate(title[0]) && title.Length > 1 ? 2 : 1)..];
            sb.Append(TitleSgr).Append(title).Append("\u001B[0m");
        }

        if (!string.IsNullOrWhiteSpace(Subtitle))
        {
            if (sb.Length > 0) sb.Append(' ');
            sb.Append(SubtitleSgr).Append(Subtitle).Append("\u001B[0m");
        }
        return sb.ToString();
    }

    private string FrameLine(string content, int contentWidth, int width, FlatPanelStyle style)
    {
        content = TextMeasure.ExpandTabs(content);
        var sb = new StringBuilder();
        sb.Append(style.BackgroundSgr);
        AppendSpaces(sb, Math.Max(0, PaddingX));
        var body = TextMeasure.VisibleWidth(content) > contentWidth
            ? TextMeasure.TruncateToWidth(content, contentWidth)
            : content;
        // Every reset inside the body is followed by the tint again, so the background continues
        // after embedded styles end.
        sb.Append(ReapplyBackgroundAfterReset(body, style.BackgroundSgr));
        sb.Append(style.BackgroundSgr);
        // Trailing fill makes the row full width. A 7-cell body in 10 content cells gets 3 spaces,
        // then the right padding.
        AppendSpaces(sb, Math.Max(0, contentWidth - TextMeasure.VisibleWidth(body)));
        AppendSpaces(sb, Math.Max(0, PaddingX));
        sb.Append("\u001B[0m");
        // Truncation (a straddling wide character becomes a space) leaves the row at exactly the panel width when padding would
        // overflow it.
        return GuardWidth(sb.ToString(), width);
    }

    private static string ReapplyBackgroundAfterReset(string content, string backgroundSgr)
        => !string.IsNullOrEmpty(content) && content.Contains("\u001B[0m", StringComparison.Ordinal)
            ? content.Replace("\u001B[0m", "\u001B[0m" + backgroundSgr, StringComparison.Ordinal)
            : content;

    private static string BuildEdge(int width, char glyph, FlatPanelStyle style, bool halfBlocks)
    {
        // Without half-block support, the edge is a full row of tinted spaces.
        if (!halfBlocks) return style.BackgroundSgr + new string(' ', width) + "\u001B[0m";
        var sb = new StringBuilder();
        // The glyph takes the tint as its foreground colour. '▄' on top and '▀' on the bottom
        // colour only the half of the cell nearest the body, so the panel looks half a row
        // thinner.
        sb.Append(style.ForegroundSgr);
        AppendCells(sb, glyph, width);
        sb.Append("\u001B[0m");
        return GuardWidth(sb.ToString(), width);
    }

    private static void AppendCells(StringBuilder sb, char glyph, int cells)
    {
        for (var i = 0; i < cells; i++) sb.Append(glyph);
    }

    private static void AppendSpaces(StringBuilder sb, int cells)
    {
        if (cells <= 0) return;
        sb.Append(' ', cells);
    }

    private static string GuardWidth(string line, int width)
        => TextMeasure.VisibleWidth(line) > width ? TextMeasure.TruncateToWidth(line, width) : line;

    /// <summary>
    /// The key covers every value that affects the output, including the terminal capability read
    /// at render time.
    /// </summary>
    private readonly record struct PanelKey(int Width, string? Prefix, string? Suffix, bool Expanded, string? TitleIcon,
        string? Title, string? Subtitle, string TitleSgr, string SubtitleSgr, FlatPanelStyle Style, int PaddingX,
        int PaddingY, bool HalfTopEdge, bool HalfBottomEdge, bool HalfBlocks, string[]? Content)
    {
        public bool Equals(PanelKey other)
            => Width == other.Width && Prefix == other.Prefix && Suffix == other.Suffix && Expanded == other.Expanded
               && TitleIcon == other.TitleIcon && Title == other.Title && Subtitle == other.Subtitle
               && TitleSgr == other.TitleSgr && SubtitleSgr == other.SubtitleSgr && Style == other.Style
               && PaddingX == other.PaddingX && PaddingY == other.PaddingY && HalfTopEdge == other.HalfTopEdge
               && HalfBottomEdge == other.HalfBottomEdge && HalfBlocks == other.HalfBlocks && Content == other.Content;

        /// <summary>
        /// Width alone is a valid hash because equal keys always have equal widths.
        /// </summary>
        public override int GetHashCode() => Width;
    }
}

internal readonly record struct FlatPanelStyle(string BackgroundSgr, string ForegroundSgr);

internal static class FlatPanelTheme
{
    public static FlatPanelStyle For(FlatPanelVariant variant)
        => For(variant, TerminalTheme.BackgroundColor);

    internal static FlatPanelStyle For(FlatPanelVariant variant, TerminalTheme.RgbColor terminal)
    {
        var isLight = TerminalTheme.IsLightBackground(terminal);
        // Selected panels blend the most and code panels the least. Dark backgrounds get larger
        // amounts than light ones.
        var blendAmount = variant switch
        {
            FlatPanelVariant.PanelSelected => isLight ? 0.12 : 0.28,
            FlatPanelVariant.PanelMuted => isLight ? 0.035 : 0.07,
            FlatPanelVariant.PanelCode => isLight ? 0.02 : 0.05,
            _ => 0.07,
        };
        // Non-user panels move toward black on light terminals and toward white on dark ones. User
        // messages instead blend 10% toward a fixed colour picked for light or dark.
        var neutral = isLight ? (byte)0 : (byte)255;
        var color = variant == FlatPanelVariant.UserMessage
            ? Blend(terminal, isLight ? new TerminalTheme.RgbColor(180, 135, 20) : new TerminalTheme.RgbColor(255, 210, 70), 0.1)
            : Blend(terminal, new TerminalTheme.RgbColor(neutral, neutral, neutral), blendAmount);
        // These are 24-bit SGR codes: 48;2 sets the background and 38;2 the foreground, both the
        // same RGB.
        var background = $"48;2;{color.R};{color.G};{color.B}";
        var foreground = $"38;2;{color.R};{color.G};{color.B}";
        return new FlatPanelStyle("\u001B[" + background + "m", "\u001B[" + foreground + "m");
    }

    private static TerminalTheme.RgbColor Blend(TerminalTheme.RgbColor color, TerminalTheme.RgbColor target, double amount)
    {
        static byte Channel(byte value, byte target, double amount)
            => (byte)Math.Clamp((int)Math.Round(value + (target - value) * amount), 0, 255);
        return new TerminalTheme.RgbColor(Channel(color.R, target.R, amount), Channel(color.G, target.G, amount), Channel(color.B, target.B, amount));
    }
}

internal static class TerminalCapabilities
{
    public static bool SupportsHalfBlockEdges
    {
        get
        {
            // This is read on every access. A recognised value here overrides everything.
            // Otherwise, the disable variable being present with any value turns edges off, as
            // does TERM=dumb.
            var enabled = Environment.GetEnvironmentVariable("OPENTAP_AI_HALF_BLOCK_EDGES");
            if (IsTruthy(enabled)) return true;
            if (IsFalsy(enabled)) return false;

            // Half-block edges are enabled by default; set
            // OPENTAP_AI_HALF_BLOCK_EDGES=0 to fall back to background-colored edge rows.
            if (Environment.GetEnvironmentVariable("OPENTAP_AI_DISABLE_HALF_BLOCKS") is not null)
                return false;

            if (string.Equals(Environment.GetEnvironmentVariable("TERM"), "dumb", StringComparison.OrdinalIgnoreCase))
                return false;

            return true;
        }
    }

    private static bool IsTruthy(string? value)
        => value is not null
           && (value.Equals("1", StringComparison.OrdinalIgnoreCase)
               || value.Equals("true", StringComparison.OrdinalIgnoreCase)
               || value.Equals("yes", StringComparison.OrdinalIgnoreCase)
               || value.Equals("on", StringComparison.OrdinalIgnoreCase));

    private static bool IsFalsy(string? value)
        => value is not null
           && (value.Equals("0", StringComparison.OrdinalIgnoreCase)
               || value.Equals("false", StringComparison.OrdinalIgnoreCase)
               || value.Equals("no", StringComparison.OrdinalIgnoreCase)
               || value.Equals("off", StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// HeaderRow is the index of the first title row and HeaderRows is how many rows the title took.
/// HeaderRows is 0 when there is no header.
/// </summary>
internal readonly record struct PanelRender(string[] Lines, int HeaderRow, int HeaderRows);
