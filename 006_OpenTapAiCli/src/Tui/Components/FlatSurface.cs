/*
 * Flat panel style variants, and the collapsible component contract: expand and select state plus
 * the row position and height of the header.
 */
using OpenTap.Ai.Cli.Tui;

namespace OpenTap.Ai.Cli.Tui.Components;

public enum FlatPanelVariant
{
    Panel,
    PanelSelected,
    PanelMuted,
    PanelCode,
    UserMessage,
    NonCollapsibleBox,
    SubtleBackground
}

public interface ICollapsiblePanel : IComponent
{
    bool Expanded { get; set; }
    bool Selected { get; set; }
    int HeaderRow { get; }
    int HeaderRows { get; }
}
