using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Navigation;

namespace AIPanel;

public static class MarkdownFlowDocumentBuilder
{
    /// <summary>
    /// Monospaced family used for inline and fenced code.
    /// </summary>
    private const string CodeFontFamily = "Consolas, Courier New, monospace";

    private static readonly IValueConverter InlineCodeBaselineConverter =
        new BaselineOffsetConverter(1);

    /// <summary>
    /// Vertical padding of the inline code pill.
    /// </summary>
    private const double InlineCodeVerticalPadding = 1;

    private static readonly Brush InlineCodeBackground = MakeFrozen(Color.FromArgb(0x26, 0x80, 0x80, 0x80));
    private static readonly Brush CodeBlockBackground = MakeFrozen(Color.FromArgb(0x1F, 0x80, 0x80, 0x80));
    private static readonly Brush QuoteBarBrush = MakeFrozen(Color.FromArgb(0x66, 0x80, 0x80, 0x80));
    private static readonly Brush TableHeaderBackground = MakeFrozen(Color.FromArgb(0x1F, 0x80, 0x80, 0x80));
    private static readonly Brush TableBorderBrush = MakeFrozen(Color.FromArgb(0x38, 0x80, 0x80, 0x80));

    /// <summary>
    /// Left indent added per list nesting depth.
    /// </summary>
    private const double ListIndentStep = 12;

    /// <summary>
    /// Paragraph padding inside a list item. Matching top and bottom breathing
    /// room gives consecutive tasks or bullets enough separation without
    /// changing the shared body paragraph spacing.
    /// </summary>
    private const double ListItemSpacing = 9;

    /// <summary>
    /// Chat body size. Heading sizes are ratios of this value.
    /// </summary>
    private const double BaseFontSize = 12;

    /// <summary>
    /// Markdown body line-height multiplier.
    /// </summary>
    private const double BodyLineHeightRatio = 1.5;

    /// <summary>
    /// Bottom padding below each body paragraph.
    /// </summary>
    private const double ParagraphSpacing = 6;

    /// <summary>
    /// Extra leading for a newline inside one paragraph. Blank-line paragraph
    /// spacing still supplies the primary break; this avoids adding full
    /// body-line air to single-newline output.
    /// </summary>
    private const double LineBreakExtraRatio = 0.1;

    public static FlowDocument Build(string? markdown, RequestNavigateEventHandler? onNavigate = null)
    {
        // Zero page padding and a transparent background let the panel's own layout and background
        // show through. The 18-unit line height (1.5 × 12) is the body default that blocks
        // inherit.
        var doc = new FlowDocument
        {
            PagePadding = new Thickness(0),
            Background = Brushes.Transparent,
            LineHeight = MarkdownFlowDocumentBuilder.BodyLineHeightRatio * MarkdownFlowDocumentBuilder.BaseFontSize,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight
        };
        IReadOnlyList<MdBlock> blocks;
        try
        {
            blocks = MarkdownParser.Parse(markdown);
        }
        catch
        {
            // If parsing fails, show the raw text instead of nothing.
            var fallback = new Paragraph(new Run(markdown ?? string.Empty)) { Margin = new Thickness(0) };
            doc.Blocks.Add(fallback);
            return doc;
        }

        foreach (var md in blocks)
            EmitBlock(doc.Blocks, md, onNavigate);
        return doc;
    }

    /// <summary>
    /// Lists are flattened into the target and blockquotes are emitted with
    /// their bar; everything else defers to BuildBlock. Shared by the top level
    /// and blockquote descent so a quote holding a list keeps its bullets.
    /// </summary>
    private static void EmitBlock(BlockCollection target, MdBlock md, RequestNavigateEventHandler? onNavigate)
    {
        if (md is MdList list)
        {
            AppendListItems(target, list, 0, onNavigate);
            return;
        }
        if (md is MdBlockQuote bq)
        {
            EmitBlockQuote(target, bq, onNavigate);
            return;
        }
        target.Add(BuildBlock(md, onNavigate));
    }

    private static Block BuildBlock(MdBlock block, RequestNavigateEventHandler? onNavigate) => block switch
    {
        MdHeading h => BuildHeading(h, onNavigate),
        MdCodeBlock cb => BuildCodeBlock(cb),
        MdTable t => BuildTable(t, onNavigate),
        MdThematicBreak => BuildThematicBreak(),
        MdParagraph p => BuildParagraph(p, onNavigate),
        // Lists and blockquotes are handled in EmitBlock; reaching here yields an empty shell.
        MdList => new Paragraph { Margin = new Thickness(0) },
        _ => new Paragraph { Margin = new Thickness(0) },
    };

    private static Paragraph BuildParagraph(MdParagraph p, RequestNavigateEventHandler? onNavigate)
    {
        var para = new Paragraph
        {
            Padding = new Thickness(0, 0, 0, ParagraphSpacing)
        };
        para.Inlines.AddRange(BuildInlines(p.Inlines, onNavigate));
        return para;
    }

    /// <summary>
    /// Heading sizes are ratios of the body size; levels 1 and 2 get more room above.
    /// </summary>
    private static Paragraph BuildHeading(MdHeading h, RequestNavigateEventHandler? onNavigate)
    {
        var baseFont = MarkdownFlowDocumentBuilder.BaseFontSize;
        // Ratios over BaseFontSize: 1.45× h1, 1.3× h2, 1.15× h3, 1.05× h4, 1× h5/h6.
        double[] sizes = [1.45, 1.3, 1.15, 1.05, 1, 1];
        // The level is clamped to 1..6 before indexing, so out-of-range levels cannot index past
        // the array. Example: level 2 gives 1.3 × 12 = 15.6.
        var size = sizes[Math.Min(Math.Max(h.Level, 1), 6) - 1] * baseFont;
        var para = new Paragraph
        {
            FontSize = size,
            FontWeight = FontWeights.SemiBold,
            Padding = new Thickness(0, h.Level <= 2 ? 26 : 20, 0, 4),
            LineHeight = size * 1.3,     // tight heading leading: keeps 2-line wraps together
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
        };
        para.Inlines.AddRange(BuildInlines(h.Inlines, onNavigate));
        return para;
    }

    // Tinted panel with mono text and padding. A 1×1 table is used because it
    // is a reliably tintable FlowDocument container.
    private static Block BuildCodeBlock(MdCodeBlock cb)
    {
        // One star column fills the available width, so the tint spans the whole panel.
        var table = new Table
        {
            Margin = new Thickness(0, 2, 0, 6),
            CellSpacing = 0
        };
        table.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        var row = new TableRow();
        row.Cells.Add(new TableCell(new Paragraph(
            new Run(cb.Text)
        )
        { Margin = new Thickness(0) })
        {
            FontFamily = new FontFamily(CodeFontFamily),
            Background = CodeBlockBackground,
            Padding = new Thickness(8, 6, 8, 6)
        });
        var group = new TableRowGroup();
        group.Rows.Add(row);
        table.RowGroups.Add(group);
        return table;
    }

    /// <summary>
    /// Appends list items straight into <paramref name="target"/> (no per-level
    /// wrapper), each row indented by nesting depth with its marker placed in
    /// front of the item's first paragraph.
    /// </summary>
    private static void AppendListItems(
        BlockCollection target, MdList list, int depth, RequestNavigateEventHandler? onNavigate)
        => AppendListItems(target, list, depth, onNavigate, padFirstItemTop: depth == 0);

    private static void AppendListItems(
        BlockCollection target, MdList list, int depth, RequestNavigateEventHandler? onNavigate, bool padFirstItemTop)
    {
        var indent = depth * ListIndentStep;
        // Numbering starts at the list's Start but never below 1, so a start of 0 or a negative
        // start still renders as "1.". Numbers advance only for ordered lists.
        var number = Math.Max(list.Start, 1);
        foreach (var item in list.Items)
        {
            // A task checkbox state wins over the list kind, so a checked item in an ordered list
            // shows "☑" instead of its number.
            var marker = item.IsChecked == true ? "☑" : item.IsChecked == false
                ? "☐" : (list.Ordered ? number + "." : "•");
            var markerPlaced = false;
            foreach (var child in item.Blocks)
            {
                if (child is MdList nested)
                {
                    // Nested items go straight into the same flat target, so a nested list appears
                    // in document order right after its parent's earlier blocks.
                    AppendListItems(target, nested, depth + 1, onNavigate);
                }
                else if (child is MdBlockQuote)
                {
                    // The quote emits its own blocks; shift all of them to the item's depth.
                    var before = target.Count;
                    EmitBlock(target, child, onNavigate);
                    IndentAddedBlocks(target, before, indent + ListIndentStep);
                }
                else
                {
                    var built = BuildBlock(child, onNavigate);
                    // Only the item's first Paragraph gets the marker. Later paragraphs, and
                    // non-paragraph first blocks such as code or tables, are shifted by one indent
                    // step so they line up with the text after the marker.
                    if (!markerPlaced && built is Paragraph itemParagraph)
                    {
                        // Top padding goes only on the first item of a top-level list. Nested
                        // lists pass false, so a sublist does not open a gap under its parent
                        // item.
                        target.Add(BuildItemRow(marker, itemParagraph, indent,
                            padTop: padFirstItemTop && ReferenceEquals(item, list.Items[0])));
                        markerPlaced = true;
                    }
                    else
                    {
                        // An item's continuation block inherits the nesting depth.
                        built.Margin = new Thickness(built.Margin.Left + indent + ListIndentStep, built.Margin.Top, built.Margin.Right, built.Margin.Bottom);
                        target.Add(built);
                    }
                }
            }
            // An item with no paragraph of its own, for example one holding only a nested list or
            // a quote, still gets a marker row. That row is added after the children, so the
            // marker appears below them.
            if (!markerPlaced)
                target.Add(BuildItemRow(marker, new Paragraph { Margin = new Thickness(0) }, indent,
                    padTop: padFirstItemTop && ReferenceEquals(item, list.Items[0])));
            if (list.Ordered) number++;
        }
    }

    /// <summary>
    /// The marker gets its own Run followed by two no-break spaces, so the
    /// item's first Run keeps its own styling.
    /// </summary>
    private static Paragraph BuildItemRow(string marker, Paragraph content, double indent, bool padTop)
    {
        // Margin and padding are overwritten, not added, so any spacing the paragraph came with is
        // replaced by the list layout.
        content.Margin = new Thickness(indent + ListIndentStep, 0, 0, 0);
        content.Padding = new Thickness(0, padTop ? ListItemSpacing : 0, 0, ListItemSpacing);
        var markerRun = new Run(marker + "\u00A0\u00A0");
        if (content.Inlines.FirstInline is not null)
            content.Inlines.InsertBefore(content.Inlines.FirstInline, markerRun);
        else
            content.Inlines.Add(markerRun);
        return content;
    }

    private static void IndentAddedBlocks(BlockCollection target, int fromIndex, double extraLeft)
    {
        var i = 0;
        // BlockCollection has no indexer, so the position is counted while enumerating. Blocks
        // before fromIndex are left untouched.
        foreach (var block in target)
        {
            if (i++ >= fromIndex)
                block.Margin = new Thickness(block.Margin.Left + extraLeft, block.Margin.Top, block.Margin.Right, block.Margin.Bottom);
        }
    }

    /// <summary>
    /// Emits the quote's blocks, then gives each of them a left bar, extra
    /// left padding and grey text. An empty quote yields one blank paragraph.
    /// </summary>
    private static void EmitBlockQuote(
        BlockCollection target, MdBlockQuote bq, RequestNavigateEventHandler? onNavigate)
    {
        var before = target.Count;
        // A null or empty quote still adds one paragraph, so the bar is visible and the quote
        // takes up space.
        if (bq.Blocks is null || bq.Blocks.Count == 0)
            target.Add(new Paragraph { Margin = new Thickness(0) });
        else
            foreach (var block in bq.Blocks)
                EmitBlock(target, block, onNavigate);

        // The new blocks are copied out first and styled in a second pass, so the collection is
        // not walked while it is being changed.
        var quoted = new List<Block>();
        var i0 = 0;
        foreach (var b in target)
            if (i0++ >= before) quoted.Add(b);
        foreach (var b in quoted)
        {
            b.BorderBrush = QuoteBarBrush;
            b.BorderThickness = new Thickness(3, 0, 0, 0);
            // Padding is added to the existing value, not replaced, so a quote nested in a quote
            // stacks its indent. Each level also sets its own bar.
            b.Padding = new Thickness(b.Padding.Left + 8, b.Padding.Top, b.Padding.Right, b.Padding.Bottom);
            // A resource reference keeps the grey tracking the system theme; a fixed brush would
            // not update.
            b.SetResourceReference(TextElement.ForegroundProperty, SystemColors.GrayTextBrushKey);
        }
    }

    /// <summary>
    /// GFM table: real rows/cells, with star column widths taken from
    /// MarkdownTableLayout's measured weights.
    /// </summary>
    private static Table BuildTable(MdTable table, RequestNavigateEventHandler? onNavigate)
    {
        // The header's cell count sets the column count. Extra body cells are dropped, and short
        // rows are padded with empty cells in BuildTableRow.
        var columnCount = table.Header.Cells.Count;
        var t = new Table
        {
            Margin = new Thickness(0, 4, 0, 8),
            CellSpacing = 0
        };
        // Columns without a measured weight fall back to a weight of 4.
        var weights = MarkdownTableLayout.MeasureColumnWeights(table);
        for (var c = 0; c < columnCount; c++)
        {
            // Example: weights [2, 6] for three columns give star widths 2, 6 and 4.
            var weight = c < weights.Count ? weights[c] : 4d;
            t.Columns.Add(new TableColumn { Width = new GridLength(weight, GridUnitType.Star) });
        }

        var headerGroup = new TableRowGroup();
        headerGroup.Rows.Add(BuildTableRow(table.Header, table.Alignments, columnCount,
            onNavigate, isHeader: true, isLastRow: table.Rows.Count == 0));
        t.RowGroups.Add(headerGroup);

        var bodyGroup = new TableRowGroup();
        for (var r = 0; r < table.Rows.Count; r++)
            bodyGroup.Rows.Add(BuildTableRow(table.Rows[r], table.Alignments, columnCount, onNavigate,
                isHeader: false, isLastRow: r == table.Rows.Count - 1));
        t.RowGroups.Add(bodyGroup);
        return t;
    }

    private static TableRow BuildTableRow(
        MdTableRow row, IReadOnlyList<MdColumnAlignment> alignments, int columns,
        RequestNavigateEventHandler? onNavigate, bool isHeader, bool isLastRow)
    {
        var tableRow = new TableRow();
        if (isHeader)
            tableRow.Background = TableHeaderBackground;

        for (var i = 0; i < columns; i++)
        {
            var cell = i < row.Cells.Count
                ? row.Cells[i]
                : new MdTableCell(new List<MdInline>());
            var paragraph = new Paragraph { Margin = new Thickness(0) };
            paragraph.TextAlignment = ToTextAlignment(i < alignments.Count
                ? alignments[i]
                : MdColumnAlignment.None);
            paragraph.FontWeight = isHeader ? FontWeights.Bold : FontWeights.Normal;
            paragraph.Inlines.AddRange(BuildInlines(cell.Inlines, onNavigate,
                softWrapLongTokens: true));
            tableRow.Cells.Add(new TableCell(paragraph)
            {
                BorderThickness = new Thickness(0, 1, 0, isLastRow ? 1 : 0),
                BorderBrush = TableBorderBrush,
                Padding = new Thickness(i == 0 ? 0 : 12, 5, 4, 5)
            });
        }

        return tableRow;
    }

    private static TextAlignment ToTextAlignment(MdColumnAlignment alignment) => alignment switch
    {
        MdColumnAlignment.Center => TextAlignment.Center,
        MdColumnAlignment.Right => TextAlignment.Right,
        _ => TextAlignment.Left
    };

    /// <summary>
    /// Half-opacity separator so the rule stays subtle; the host itself has no margin.
    /// </summary>
    private static BlockUIContainer BuildThematicBreak() => new(
        new Separator { Margin = new Thickness(0, 4, 0, 4), Opacity = 0.5 })
    {
        Margin = new Thickness(0)
    };

    /// <remarks>
    /// Emphasis and links build nested spans from their child inlines, so
    /// mixed formatting nests instead of being flattened.
    /// </remarks>
    private static IEnumerable<Inline> BuildInlines(
        IReadOnlyList<MdInline>? inlines, RequestNavigateEventHandler? onNavigate,
        bool softWrapLongTokens = false, bool suppressCodeBackground = false)
    {
        var result = new List<Inline>();
        if (inlines is null) return result;
        foreach (var inline in inlines)
        {
            switch (inline)
            {
                case MdText t:
                    // Soft-wrap opportunities are added only inside table cells, where long tokens
                    // would otherwise widen narrow columns.
                    result.Add(new Run(Wrappable(t.Value, softWrapLongTokens)));
                    break;
                case MdLineBreak:
                    result.Add(new LineBreak());
                    // The empty Run is tiny (12 × 0.1 = 1.2), and with BlockLineHeight stacking it
                    // adds only slight extra leading after the break instead of a full body line.
                    result.Add(new Run(string.Empty) { FontSize = BaseFontSize * LineBreakExtraRatio });
                    break;
                case MdBold b:
                    var bold = new Bold();
                    // The flags pass down through nested formatting, so code inside bold inside a
                    // link still drops its pill.
                    bold.Inlines.AddRange(BuildInlines(b.Inlines, onNavigate, softWrapLongTokens, suppressCodeBackground));
                    result.Add(bold);
                    break;
                case MdItalic i:
                    var italic = new Italic();
                    italic.Inlines.AddRange(BuildInlines(i.Inlines, onNavigate, softWrapLongTokens, suppressCodeBackground));
                    result.Add(italic);
                    break;
                case MdStrikethrough s:
                    var strike = new Span { TextDecorations = TextDecorations.Strikethrough };
                    strike.Inlines.AddRange(BuildInlines(s.Inlines, onNavigate, softWrapLongTokens, suppressCodeBackground));
                    result.Add(strike);
                    break;
                case MdCode code:
                    if (suppressCodeBackground)
                        result.Add(new Run(Wrappable(code.Value, softWrapLongTokens))
                            { FontFamily = new FontFamily(CodeFontFamily) });
                    else
                        result.Add(BuildInlineCode(code, softWrapLongTokens));
                    break;
                case MdLink link:
                    result.Add(BuildLink(link, onNavigate, softWrapLongTokens));
                    break;
            }
        }
        return result;
    }

    /// <remarks>
    /// Inline code is a rounded, tinted border around a mono TextBlock, hosted
    /// in an InlineUIContainer aligned to the text baseline. The raw code is
    /// kept in the border's Tag for copying.
    /// </remarks>
    private static Inline BuildInlineCode(MdCode code, bool softWrapLongTokens)
    {
        var codeText = new TextBlock
        {
            Text = Wrappable(code.Value, softWrapLongTokens),
            FontFamily = new FontFamily(CodeFontFamily),
            TextWrapping = TextWrapping.Wrap,
            IsHitTestVisible = false
        };
        var border = new Border
        {
            Background = InlineCodeBackground,
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(
                5, InlineCodeVerticalPadding, 5, InlineCodeVerticalPadding),
            Child = codeText,
            IsHitTestVisible = false,
            Tag = new InlineCodeCopyPayload(code.Value)
        };
        var container = new InlineUIContainer(border) { BaselineAlignment = BaselineAlignment.Baseline };
        // The host's baseline follows the inner text's baseline, shifted by the converter offset.
        BindingOperations.SetBinding(border, TextBlock.BaselineOffsetProperty, new Binding
        {
            Source = codeText,
            Path = new PropertyPath(TextBlock.BaselineOffsetProperty),
            Converter = InlineCodeBaselineConverter
        });
        // Follow the surrounding text's paint and font, not host defaults.
        BindInheritedTextProperty(codeText, TextBlock.ForegroundProperty,
            container, TextElement.ForegroundProperty);
        BindInheritedTextProperty(codeText, TextBlock.FontSizeProperty,
            container, TextElement.FontSizeProperty);
        BindInheritedTextProperty(codeText, TextBlock.FontWeightProperty,
            container, TextElement.FontWeightProperty);
        BindInheritedTextProperty(codeText, TextBlock.FontStyleProperty,
            container, TextElement.FontStyleProperty);
        return container;
    }

    /// <summary>
    /// Binds a target property to the resolved value of a property on the given text element.
    /// </summary>
    private static void BindInheritedTextProperty(DependencyObject target,
        DependencyProperty targetProperty, TextElement source,
        DependencyProperty sourceProperty)
        => BindingOperations.SetBinding(target, targetProperty, new Binding
        {
            Source = source,
            Path = new PropertyPath(sourceProperty)
        });

    /// <remarks>
    /// Adds a fixed offset to a double value; one-way only.
    /// </remarks>
    private sealed class BaselineOffsetConverter(double offset) : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => value is double font ? font + offset : value;
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => Binding.DoNothing;
    }

    /// <remarks>
    /// Adds soft-wrap opportunities to the text when enabled.
    /// </remarks>
    private static string Wrappable(string text, bool enabled)
        => enabled ? MarkdownTableLayout.AddSoftWrapOpportunities(text) : text;

    private static Inline BuildLink(
        MdLink link, RequestNavigateEventHandler? onNavigate, bool softWrapLongTokens = false)
    {
        var h = new Hyperlink();
        // The foreground comes from a resource key, so it follows the host's hyperlink theme. If
        // the key is missing, the inherited color applies.
        h.SetResourceReference(TextElement.ForegroundProperty, "Hyperlink.Static.Foreground");
        // Code inside a link renders as plain mono text, without the tinted pill.
        h.Inlines.AddRange(BuildInlines(link.Inlines, onNavigate, softWrapLongTokens, suppressCodeBackground: true));

        if (TryCreateNavigateUri(link.Url, out var uri))
        {
            // Errors from setting the URI or attaching the handler are swallowed, so the link
            // still renders as inert text. Without onNavigate the link has a URI but no navigate
            // handler.
            try { h.NavigateUri = uri; if (onNavigate is not null) h.RequestNavigate += onNavigate; } catch { }
        }
        // else: leave NavigateUri unset — Inlines still render, link is inert.
        h.ToolTip = string.IsNullOrEmpty(link.Title) ? link.Url : link.Title;
        return h;
    }

    /// <summary>
    /// Maps home-relative ("~/"), Unix-absolute and Windows drive paths to
    /// file URIs; anything else is parsed as a relative or absolute URI.
    /// </summary>
    private static bool TryCreateNavigateUri(string target, out Uri? uri)
    {
        uri = null;
        if (string.IsNullOrWhiteSpace(target)) return false;
        var result = target;
        // Only "~/" is expanded. A bare "~" or "~user" falls through to generic URI parsing.
        if (result.StartsWith("~/", StringComparison.Ordinal))
            result = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.UserProfile), result[2..]);
        if (result.StartsWith("/", StringComparison.Ordinal))
            return Uri.TryCreate("file://" + result, UriKind.Absolute, out uri);
        // A drive path needs a letter, a colon and a separator, so "C:\a" matches but "C:a" or a
        // URI scheme such as "ab:" does not.
        if (result.Length >= 3 && char.IsLetter(result[0]) && result[1] == ':'
            && (result[2] == '\\' || result[2] == '/'))
            return Uri.TryCreate("file:///" + result.Replace('\\', '/'),
                UriKind.Absolute, out uri);
        // This falls back to the untouched target, not the expanded one. It only runs when no home
        // expansion happened, because an expanded path would already start with "/" or a drive
        // letter.
        return Uri.TryCreate(target, UriKind.RelativeOrAbsolute, out uri);
    }

    private static Brush MakeFrozen(Color color)
    {
        var b = new SolidColorBrush(color);
        // Frozen brushes can be shared across documents and threads as static fields.
        b.Freeze();
        return b;
    }
}
