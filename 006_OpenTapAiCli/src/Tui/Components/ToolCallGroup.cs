using System.Linq;
using OpenTap.Ai.Cli.Tui;

namespace OpenTap.Ai.Cli.Tui.Components;

// Owns a CollapsiblePanel for tool-call entries. Entries are rendered into its
// content Container (hence the Content accessor); the header is driven via
// Title/Subtitle/Status/SpinnerFrame.
//
// Edit and write tool groups start expanded as a non-collapsible box; all other
// groups start collapsed.
public sealed class ToolCallGroup : ICollapsiblePanel
{
	private bool _autoExpanded;

	public ToolCallGroup(string title, string toolName)
	{
		// Edit and write groups open expanded in a box that cannot be collapsed; all others start
		// collapsed.
		Panel = new CollapsiblePanel
		{
			Title = SingleLine(title),
			Expanded = toolName is "edit" or "write",
			Variant = toolName is "edit" or "write" ? FlatPanelVariant.NonCollapsibleBox : FlatPanelVariant.SubtleBackground,
		};
	}

	public CollapsiblePanel Panel { get; }

	public Container Content => Panel.Content;

	public string Title
	{
		get => Panel.Title ?? "";
		set => Panel.Title = SingleLine(value);
	}

	public string? Subtitle
	{
		get => Panel.Subtitle;
		set => Panel.Subtitle = value is null ? null : SingleLine(value);
	}

	// Icon glyph drawn before the title, e.g. the running spinner frame or a static
	// result mark; `Status` flags a failure.
	public string? SpinnerFrame
	{
		get => Panel.TitleIcon;
		set => Panel.TitleIcon = value;
	}

	public string Status
	{
		get => Panel.Suffix ?? "";
		set
		{
			Panel.Suffix = value;
			// Only the exact status "Error" makes the title red; every other status is cyan.
			Panel.TitleSgr = value == "Error" ? "\x1b[31;1m" : "\x1b[36;1m";
		}
	}

	public bool Expanded
	{
		get => Panel.Expanded;
		set
		{
			// A manual expand or collapse takes over from the automatic one, so
			// CollapseIfAutoExpanded then leaves it alone.
			_autoExpanded = false;
			Panel.Expanded = value;
		}
	}

	// Expands a collapsed group automatically. Setting `Expanded` afterwards clears
	// the automatic ownership.
	internal void AutoExpand()
	{
		// An already expanded group is not marked as auto-expanded, so it will not be collapsed
		// later.
		if (Panel.Expanded) return;
		Panel.Expanded = true;
		_autoExpanded = true;
	}

	// Collapses the group only if it was expanded automatically.
	internal void CollapseIfAutoExpanded()
	{
		if (!_autoExpanded) return;
		Panel.Expanded = false;
		_autoExpanded = false;
	}

	// ICollapsiblePanel -- delegated straight through to the panel.
	public bool Selected { get => Panel.Selected; set => Panel.Selected = value; }
	public int HeaderRow => Panel.HeaderRow;
	public int HeaderRows => Panel.HeaderRows;

	// IComponent -- delegated straight through to the panel.
	public string[] Render(int width) => Panel.Render(width);
	public void Invalidate() => Panel.Invalidate();

	// Strips ANSI sequences and replaces control characters with spaces so header text stays on one line.
	private static string SingleLine(string text) => new(TextMeasure.StripAnsi(text).Select(c => char.IsControl(c) ? ' ' : c).ToArray());
}
