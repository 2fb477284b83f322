/*
 * Renders child components inside an optional border, either as one content column or as two
 * columns that share a border with a vertical divider. Render picks the layout from TwoColumn and
 * caches the result per width, and Invalidate drops that cache along with the caches of all three
 * containers. Each layout works out the inner widths from the total width, padding and border, and
 * renders its containers at those widths. It then wraps each row with border glyphs and padding
 * through FrameLine or FrameTwoColumnLine. The top and bottom borders put a tee where the divider
 * meets them, and every finished row goes through GuardWidth, which truncates it if it is wider
 * than the requested width.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace OpenTap.Ai.Cli.Tui.Components;

/// <summary>
/// A container component that draws a box/border around child content.
/// Content is rendered with padding, and the border characters are drawn on each side.
/// </summary>
public class Box : IComponent
{
    /// <summary>
    /// _content feeds the single-column layout, and _left and _right feed the two-column layout, so
    /// TwoColumn decides which children appear.
    /// </summary>
    private readonly Container _content = new();
    private readonly Container _left = new();
    private readonly Container _right = new();
    /// <summary>
    /// -1 marks the cache as empty; Render only reuses _cached when the stored width equals the
    /// requested width.
    /// </summary>
    private int _cachedWidth = -1;
    private string[]? _cached;

    /// <summary>Horizontal padding inside the border (columns).</summary>
    public int PaddingX { get; set; } = 1;

    /// <summary>Vertical padding inside the border (rows).</summary>
    public int PaddingY { get; set; } = 0;

    /// <summary>Whether to draw the border.</summary>
    public bool Border { get; set; } = true;

    /// <summary>Border style.</summary>
    public BorderChars BorderStyle { get; set; } = BorderChars.Rounded;

    /// <summary>
    /// Optional: wrap the border in a foreground color. Set to a non-empty
    /// SGR sequence (e.g. "\u001b[38;5;238m") if desired. Empty = terminal default.
    /// </summary>
    public string BorderSgr { get; set; } = "";

    /// <summary>
    /// Optional: wrap the interior in a background color.
    /// </summary>
    public string BackgroundSgr { get; set; } = "";

    /// <summary>Optional title shown in the top border.</summary>
    public string? Title { get; set; }

    /// <summary>When enabled, both columns share one border, with a divider at the midpoint.</summary>
    public bool TwoColumn { get; set; }

    /// <summary>The content container — add children here.</summary>
    public Container Content => _content;

    /// <summary>Left column of the two-column layout.</summary>
    public Container Left => _left;

    /// <summary>Right column of the two-column layout.</summary>
    public Container Right => _right;

    /// <summary>Add a child component.</summary>
    public void Add(IComponent child)
    {
        _content.Add(child);
        // Adding a child changes the output, so the cached lines are dropped before the next
        // Render.
        Invalidate();
    }

    /// <summary>Clear all content.</summary>
    public void Clear()
    {
        _content.Clear();
        _left.Clear();
        _right.Clear();
        Invalidate();
    }

    /// <summary>Mark for re-render.</summary>
    public void Invalidate()
    {
        // Clears this box's cache and also invalidates every container, including those the
        // current layout does not use.
        _cachedWidth = -1;
        _cached = null;
        _content.Invalidate();
        _left.Invalidate();
        _right.Invalidate();
    }

    /// <inheritdoc />
    public string[] Render(int width)
    {
        // Widths below 1 are raised to 1, so a zero or negative width still produces a result and
        // is cached under width 1.
        width = Math.Max(1, width);
        if (_cached != null && _cachedWidth == width)
            return _cached;

        // The cache is keyed only on width, so after changing TwoColumn, padding, border or title,
        // the caller must call Invalidate to see the change.
        _cached = TwoColumn ? RenderTwoColumn(width) : RenderSingleColumn(width);
        _cachedWidth = width;
        return _cached;
    }

    private string[] RenderSingleColumn(int width)
    {
        int sideBorder = Border ? 1 : 0;
        // Example: width 40 with a border and PaddingX 1 leaves 40 - 2 - 2 = 36 columns for
        // content. Very narrow widths clamp to 1, and GuardWidth later trims the framed row back
        // to width.
        int innerWidth = width - PaddingX * 2 - sideBorder * 2;
        if (innerWidth < 1) innerWidth = 1;

        // Each content line becomes one framed row, so an empty container yields only the border
        // and padding rows.
        string[] contentLines = _content.Render(innerWidth);
        var outputLines = new List<string>();

        // Top border
        if (Border)
            outputLines.Add(BuildTopBorder(width));

        // Top padding
        for (int i = 0; i < PaddingY; i++)
            outputLines.Add(FrameLine("", innerWidth, width));

        // Content lines
        foreach (string line in contentLines)
            outputLines.Add(FrameLine(line, innerWidth, width));

        // Bottom padding
        for (int i = 0; i < PaddingY; i++)
            outputLines.Add(FrameLine("", innerWidth, width));

        // Bottom border
        if (Border)
            outputLines.Add(BuildBottomBorder(width));

        return outputLines.ToArray();
    }

    private string[] RenderTwoColumn(int width)
    {
        int sideBorder = Border ? 1 : 0;
        // One column is set aside for the divider glyph between the two columns.
        int inner = width - 2 * sideBorder - 1;
        // Each column has padding on both sides, hence 4 * PaddingX, and any odd leftover column
        // goes to the right. Example: width 41 with a border and PaddingX 1 gives inner 38,
        // leftWidth (38 - 4) / 2 = 17 and rightWidth 34 - 17 = 17.
        int leftWidth = Math.Max(1, (inner - 4 * PaddingX) / 2);
        int rightWidth = Math.Max(1, inner - 4 * PaddingX - leftWidth);
        // Zero-based column of the divider in a framed row. In the example this is 1 + 1 + 17 + 1
        // = 20, the same column AppendHorizontalWithTee computes for the tee.
        int divider = sideBorder + PaddingX + leftWidth + PaddingX;

        string[] leftLines = _left.Render(leftWidth);
        string[] rightLines = _right.Render(rightWidth);
        // The taller column sets the row count, and the shorter one is filled with empty strings
        // that FitToWidth pads out to its column width.
        int rows = Math.Max(leftLines.Length, rightLines.Length);

        var outputLines = new List<string>();
        // The divider column is only passed to the border builders when Border is set, because no
        // top or bottom line is drawn otherwise.
        bool hasDivider = Border;
        if (Border)
            outputLines.Add(BuildTopBorder(width, hasDivider ? divider : -1));

        for (int y = 0; y < PaddingY; y++)
            outputLines.Add(FrameTwoColumnLine("", "", leftWidth, rightWidth, width));
        for (int y = 0; y < rows; y++)
        {
            string left = y < leftLines.Length ? leftLines[y] : "";
            string right = y < rightLines.Length ? rightLines[y] : "";
            outputLines.Add(FrameTwoColumnLine(left, right, leftWidth, rightWidth, width));
        }
        for (int y = 0; y < PaddingY; y++)
            outputLines.Add(FrameTwoColumnLine("", "", leftWidth, rightWidth, width));

        if (Border)
            outputLines.Add(BuildBottomBorder(width, hasDivider ? divider : -1));

        return outputLines.ToArray();
    }

    /// <summary>Wrap content with border characters and padding.</summary>
    private string FrameLine(string content, int contentWidth, int width)
    {
        var sb = new StringBuilder();
        // The background opens the row before any border glyph, and CloseBorderSgr re-applies it
        // after each border reset so the colour spans the whole row.
        if (BackgroundSgr.Length > 0) sb.Append(BackgroundSgr);
        if (Border) AppendBorderGlyph(sb, BorderStyle.Vertical);

        // Left padding
        if (PaddingX > 0)
        {
            sb.Append(new string(' ', PaddingX));
        }

        // Content (truncate or pad to fill)
        string truncated = TextMeasure.FitToWidth(content, contentWidth);
        sb.Append(truncated);

        // Restore the background after the content
        if (BackgroundSgr.Length > 0)
            sb.Append(BackgroundSgr);

        // Right padding
        if (PaddingX > 0)
        {
            sb.Append(new string(' ', PaddingX));
        }
        if (Border) AppendBorderGlyph(sb, BorderStyle.Vertical);
        // The final reset is emitted only when a background was opened; border colours are already
        // closed by CloseBorderSgr.
        if (BackgroundSgr.Length > 0) sb.Append("\u001b[0m");
        return GuardWidth(sb.ToString(), width);
    }

    private string FrameTwoColumnLine(string left, string right, int leftWidth, int rightWidth, int width)
    {
        var sb = new StringBuilder();
        if (BackgroundSgr.Length > 0) sb.Append(BackgroundSgr);
        if (Border) AppendBorderGlyph(sb, BorderStyle.Vertical);
        if (PaddingX > 0) sb.Append(new string(' ', PaddingX));
        sb.Append(TextMeasure.FitToWidth(left, leftWidth));
        if (BackgroundSgr.Length > 0) sb.Append(BackgroundSgr);
        if (PaddingX > 0) sb.Append(new string(' ', PaddingX));
        // The middle divider glyph is appended whether or not Border is set.
        AppendBorderGlyph(sb, BorderStyle.Vertical);
        if (PaddingX > 0) sb.Append(new string(' ', PaddingX));
        sb.Append(TextMeasure.FitToWidth(right, rightWidth));
        if (BackgroundSgr.Length > 0) sb.Append(BackgroundSgr);
        if (PaddingX > 0) sb.Append(new string(' ', PaddingX));
        if (Border) AppendBorderGlyph(sb, BorderStyle.Vertical);
        if (BackgroundSgr.Length > 0) sb.Append("\u001b[0m");
        return GuardWidth(sb.ToString(), width);
    }

    private string BuildTopBorder(int width, int dividerCol = -1)
    {
        // Number of columns between the two corner glyphs.
        int contentWidth = Math.Max(0, width - 2); // minus corners
        var sb = new StringBuilder();
        if (BackgroundSgr.Length > 0) sb.Append(BackgroundSgr);

        AppendBorderGlyph(sb, BorderStyle.TopLeft);

        // A title is drawn only when at least three columns sit between the corners.
        if (!string.IsNullOrEmpty(Title) && contentWidth > 2)
        {
            // Title fits inside the top border with two single-space gaps. Always
            // clamp it to the border width.
            string titleText = $" {Title} ";
            int titleWidth = TextMeasure.VisibleWidth(titleText);
            if (titleWidth > contentWidth)
            {
                // The truncated title is measured again so that the dash counts match the text
                // that is actually drawn.
                titleText = TextMeasure.TruncateToWidth(titleText, contentWidth);
                titleWidth = TextMeasure.VisibleWidth(titleText);
            }
            // Example: width 20 and Title "Logs" give contentWidth 18 and the title " Logs " of
            // width 6, so there is one dash before it and 18 - 6 - 1 = 11 dashes after it.
            int leftDash = 1;
            int rightDash = contentWidth - titleWidth - leftDash;
            // When the title fills all of contentWidth, the leading dash is dropped so the row
            // keeps its width.
            if (rightDash < 0)
            {
                leftDash = 0;
                rightDash = contentWidth - titleWidth;
            }

            AppendHorizontal(sb, leftDash);
            // The title text is wrapped in the border colour as well.
            AppendBorderSgr(sb);
            sb.Append(titleText);
            CloseBorderSgr(sb);
            // alreadyDrawn covers the dash and the title, so tee columns line up with the framed
            // rows below. A divider column that falls under the title gets no tee.
            AppendHorizontalWithTee(sb, Math.Max(0, rightDash), leftDash + titleWidth, dividerCol, BorderStyle.TopTee);
        }
        else
        {
            AppendHorizontalWithTee(sb, contentWidth, 0, dividerCol, BorderStyle.TopTee);
        }

        AppendBorderGlyph(sb, BorderStyle.TopRight);
        if (BackgroundSgr.Length > 0) sb.Append("\u001b[0m");
        return GuardWidth(sb.ToString(), width);
    }

    private string BuildBottomBorder(int width, int dividerCol = -1)
    {
        int contentWidth = Math.Max(0, width - 2);
        var sb = new StringBuilder();
        if (BackgroundSgr.Length > 0) sb.Append(BackgroundSgr);

        AppendBorderGlyph(sb, BorderStyle.BottomLeft);
        AppendHorizontalWithTee(sb, contentWidth, 0, dividerCol, BorderStyle.BottomTee);
        AppendBorderGlyph(sb, BorderStyle.BottomRight);
        if (BackgroundSgr.Length > 0) sb.Append("\u001b[0m");
        return GuardWidth(sb.ToString(), width);
    }

    private void AppendHorizontal(StringBuilder sb, int count)
    {
        if (count <= 0) return;
        AppendBorderSgr(sb);
        for (int index = 0; index < count; index++)
            sb.Append(BorderStyle.Horizontal);
        CloseBorderSgr(sb);
    }

    private void AppendHorizontalWithTee(StringBuilder sb, int count, int alreadyDrawn, int dividerCol, string tee)
    {
        // Zero or negative counts do nothing, which also avoids emitting an empty colour span.
        if (count <= 0) return;
        AppendBorderSgr(sb);
        for (int index = 0; index < count; index++)
        {
            // Horizontal index i sits at line column 1 + alreadyDrawn + i.
            int column = 1 + alreadyDrawn + index;
            // A dividerCol of -1 never matches, so single-column borders are plain dashes.
            sb.Append(column == dividerCol ? tee : BorderStyle.Horizontal);
        }
        CloseBorderSgr(sb);
    }

    private void AppendBorderGlyph(StringBuilder sb, string glyph)
    {
        AppendBorderSgr(sb);
        sb.Append(glyph);
        CloseBorderSgr(sb);
    }

    private void AppendBorderSgr(StringBuilder sb)
    {
        if (BorderSgr.Length > 0) sb.Append(BorderSgr);
    }

    private void CloseBorderSgr(StringBuilder sb)
    {
        // The reset clears the background too, so the background is re-applied after every
        // coloured border piece to keep the row's interior coloured.
        if (BorderSgr.Length > 0)
        {
            sb.Append("\u001b[0m");
            if (BackgroundSgr.Length > 0) sb.Append(BackgroundSgr);
        }
    }

    private static string GuardWidth(string line, int width)
    {
        // Rows within the width are returned unchanged; wider rows are cut down by
        // TruncateToWidth.
        return TextMeasure.VisibleWidth(line) <= width
            ? line
            : TextMeasure.TruncateToWidth(line, width);
    }
}
