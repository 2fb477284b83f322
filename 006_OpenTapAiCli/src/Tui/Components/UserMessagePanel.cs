using OpenTap.Ai.Cli.Tui;

namespace OpenTap.Ai.Cli.Tui.Components;

// A FlatPanel wearing the user-message variant. Content rendering is left to the caller.
internal static class UserMessagePanel
{
	/// <summary>
	/// The title is passed through as given, unlike ToolCallGroup, which flattens its header to a
	/// single line.
	/// </summary>
	public static FlatPanel Create(string? title = null, string? subtitle = null) => new()
	{
		Variant = FlatPanelVariant.UserMessage,
		Title = title,
		Subtitle = subtitle,
		TitleSgr = "\x1b[1m",
	};
	// Text is escaped to literal markup, then converted to ANSI once.
	public static Text Content(string text) => new(TerminalMarkup.ToAnsi(TerminalMarkup.Escape(text)));
}
