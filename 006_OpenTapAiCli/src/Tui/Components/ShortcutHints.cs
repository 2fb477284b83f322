/*
 * Renders one dimmed line of keyboard shortcut hints that fits the given width. Render walks the
 * primary hints, then the extra hints, then a fixed "/keys" hint. For each action it takes the
 * first key binding from the keymap and adds the hint greedily while the running width total
 * allows. A hint that does not fit is skipped, but later, shorter hints can still be added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OpenTap.Ai.Cli.Tui;

namespace OpenTap.Ai.Cli.Tui.Components;

public sealed class ShortcutHints : IComponent
{
	private Keymap keymap;
	private static readonly (KeyAction Action, string Label)[] PrimaryHints =
	[
		(KeyAction.ClearInput, "clear"),
		(KeyAction.Quit, "quit"),
		(KeyAction.CancelTurn, "cancel turn"),
		(KeyAction.OpenInEditor, "editor"),
		(KeyAction.SwitchModel, "model"),
	];
	private static readonly (KeyAction Action, string Label)[] ExtraHints =
	[
		(KeyAction.ListSessions, "sessions"),
		(KeyAction.NewSession, "new session"),
		(KeyAction.RestartSession, "restart"),
	];

	public ShortcutHints(Keymap keymap)
	{
		this.keymap = keymap;
	}

	public string[] Render(int width)
	{
		List<string> hints = new();
		int used = 0;
		AddCandidates(PrimaryHints);
		AddCandidates(ExtraHints);
		Add("/keys all shortcuts");
		// Hint text is escaped before the markup conversion so key names are shown literally
		// inside the dim markup; an empty list yields no lines at all.
		return hints.Count == 0 ? Array.Empty<string>() : new[] { TerminalMarkup.ToAnsi($"[dim]{TerminalMarkup.Escape(string.Join(" · ", hints))}[/]") };

		void Add(string hint)
		{
			// The " · " separator is charged only from the second hint on; e.g. width 20, used 12
			// and a 6-wide hint cost 9 and is skipped.
			int separatorWidth = hints.Count == 0 ? 0 : " · ".Length;
			int cost = TextMeasure.VisibleWidth(hint) + separatorWidth;
			if (cost > width - used)
				return;
			hints.Add(hint);
			used += cost;
		}

		void AddCandidates(IEnumerable<(KeyAction Action, string Label)> candidates)
		{
			foreach (var (action, label) in candidates)
			{
				string? binding = keymap.GetKeys(action).FirstOrDefault();
				// Actions with no binding, or whose first binding contains control characters, get
				// no hint.
				if (binding is null || binding.Any(char.IsControl))
					continue;
				// Capitalizes the first letter of each '+'-separated part, so "ctrl+c" becomes
				// "Ctrl+C"; empty parts are kept as they are.
				string display = string.Join("+", binding.Split('+').Select(part => part.Length == 0 ? part : char.ToUpperInvariant(part[0]) + part[1..]));
				Add($"{display} {label}");
			}
		}
	}

	public void Invalidate()
	{
	}
}
