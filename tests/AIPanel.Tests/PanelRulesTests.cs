/*
 * Checks the panel's pure helpers by their outputs: line diffs with context, the markdown tree,
 * context-usage bands, wheel scroll math and token totals. Each test uses static helpers or a
 * fresh accumulator, so nothing carries over between tests.
 */
namespace AIPanel.Tests;

public class PanelRulesTests
{
    [Fact]
    public void TextDiff_KeepsContextAroundAChange()
    {
        // Only d changes, so with one context line c and e stay, while a–b and f collapse.
        var lines = TextDiff.Compute("a\nb\nc\nd\ne\nf", "a\nb\nc\nX\ne\nf", contextLines: 1);

        // Unchanged runs further from the change than the context collapse into one marker each.
        Assert.Equal(["⋯", "  c", "- d", "+ X", "  e", "⋯"], lines.Select(line => line.Text));
        Assert.Equal((1, 1), (TextDiff.CountAdded(lines), TextDiff.CountRemoved(lines)));
    }

    [Fact]
    public void MarkdownParser_ReadsBlocksAndInlines()
    {
        var blocks = MarkdownParser.Parse("# Title\n\n- **bold** and `code`\n- two\n\n```cs\nvar x;\n```");

        Assert.Equal(1, Assert.IsType<MdHeading>(blocks[0]).Level);
        var list = Assert.IsType<MdList>(blocks[1]);
        Assert.Equal(2, list.Items.Count);
        var inlines = Assert.IsType<MdParagraph>(list.Items[0].Blocks[0]).Inlines;
        Assert.IsType<MdBold>(inlines[0]);
        Assert.Equal("code", Assert.IsType<MdCode>(inlines[^1]).Value);
        var code = Assert.IsType<MdCodeBlock>(blocks[2]);
        Assert.Equal(("cs", "var x;"), (code.Language, code.Text.TrimEnd()));
    }

    [Fact]
    public void ContextUsagePolicy_BandsStartAtTheirThresholds()
    {
        // 0.59 lies below the first band, so it gets no note and the base color; 0.60 and 0.80
        // each start a new color.
        Assert.Null(ContextUsagePolicy.Note(0.59));
        Assert.Equal(new RingColor(0x00, 0x78, 0xD4), ContextUsagePolicy.Color(0.59));
        Assert.Equal(new RingColor(0xEA, 0x58, 0x0C), ContextUsagePolicy.Color(0.60));
        Assert.Equal(new RingColor(0xDC, 0x26, 0x26), ContextUsagePolicy.Color(0.80));
        Assert.Equal("The context window is nearly full.", ContextUsagePolicy.Note(1.5));
    }

    [Fact]
    public void WheelScrollMath_NotchesLinesPagesAndBounds()
    {
        Assert.False(WheelScrollMath.IsPrecise(240));
        Assert.True(WheelScrollMath.IsPrecise(30));
        // One positive 120 delta at three lines moves the offset by -48. A line count of -1 pages
        // by the whole 500 viewport, and a NaN viewport gives 0.
        Assert.Equal(-48, WheelScrollMath.OffsetDelta(120, 3, 500));
        Assert.Equal(500, WheelScrollMath.OffsetDelta(-120, -1, 500));
        Assert.Equal(0, WheelScrollMath.OffsetDelta(120, -1, double.NaN));
        Assert.Equal(0, WheelScrollMath.Clamp(-5, 300));
        Assert.Equal(300, WheelScrollMath.Clamp(900, 300));
    }

    [Fact]
    public void TokenTotals_LegacyUnknownCacheIsStickyAndNewerEstimatesReplace()
    {
        // A negative output count becomes 0. A null cache count with nonzero input is marked
        // unknown, but with zero input it is taken as 0.
        var legacy = TokenUsageTotals.FromLegacy(10, -3, null);
        Assert.Equal(new TokenUsageTotals(10, 0, null, true), legacy);
        Assert.Equal(new TokenUsageTotals(0, 0, 0, false), TokenUsageTotals.FromLegacy(0, 0, null));
        Assert.Null(new TokenUsageTotals(5, 5, 2).Add(legacy).CachedInputTokens);

        var accumulator = new TokenUsageAccumulator();
        object first = new(), second = new();
        // A repeated key replaces its earlier figures, so 120+30, 20+3 and 5+0 make the total.
        accumulator.Update(first, 100, 10, 5);
        accumulator.Update(first, 120, 20, 5);
        accumulator.Update(second, 30, 3, 0);
        Assert.Equal(new TokenUsageTotals(150, 23, 5), accumulator.Total);
    }
}
