namespace OpenTap.Ai.Cli.Tui.Components;

/// <summary>Header-only collapsible panel used by tool cards and stream entries.</summary>
public class CollapsiblePanel : ICollapsiblePanel
{
    /// <summary>
    /// The frame is made with the PanelMuted variant, so that variant is the default.
    /// </summary>
    private readonly FlatPanel _frame = new() { Variant = FlatPanelVariant.PanelMuted };

    /// <summary>Header title; flat panels do not draw a bordered title.</summary>
    public string Title { get => _frame.Title; set => _frame.Title = value; }

    /// <summary>Header subtitle shown after the title.</summary>
    public string? Subtitle { get => _frame.Subtitle; set => _frame.Subtitle = value; }

    /// <summary>Right-aligned header suffix; supported by FlatPanel.</summary>
    public string? Suffix { get; set; }

    /// <summary>Header icon before the title; supported by FlatPanel.</summary>
    public string? TitleIcon { get; set; }

    /// <summary>Header title styling passed to FlatPanel.</summary>
    public string? TitleSgr { get => _frame.TitleSgr; set => _frame.TitleSgr = value; }

    /// <summary>Header variant; defaults to PanelMuted.</summary>
    public FlatPanelVariant Variant { get => _frame.Variant; set => _frame.Variant = value; }

    /// <summary>First body line relative to the rendered panel.</summary>
    public int HeaderRow { get; private set; } = 1;

    /// <summary>Header height. FlatPanel headers are always one row.</summary>
    public int HeaderRows { get; private set; } = 1;

    /// <summary>Whether body children should be rendered by the owner.</summary>
    public bool Expanded { get; set; } = true;

    /// <summary>Body container owned by FlatPanel.</summary>
    public Container Content => _frame.Content;

    /// <summary>Whether this panel owns the viewport selection marker.</summary>
    public bool Selected { get; set; }

    /// <summary>Render the fold header followed by body content when expanded.</summary>
    public string[] Render(int width)
    {
        // The gutter shows the selection marker and the fold arrow. Its width stays the same
        // whether or not the panel is selected or expanded, so header text does not shift.
        string gutter = $"\u001b[36;1m{(Selected ? ">" : " ")} {(Expanded ? "▼" : "▶")}\u001b[0m ";
        var frame = _frame.RenderHeader(width, gutter, Suffix, Expanded, TitleIcon);
        // The header position is recorded on every render, because the viewport uses it for click
        // hit-testing and for keeping the toggle anchor.
        HeaderRow = frame.HeaderRow;
        HeaderRows = frame.HeaderRows;
        return frame.Lines;
    }

    /// <summary>Clear body render caches.</summary>
    public void Invalidate() => _frame.Invalidate();
}
