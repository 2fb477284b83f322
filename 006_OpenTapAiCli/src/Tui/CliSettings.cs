/*
 * Holds the CLI's user settings: keybindings, the attention bell, reasoning display and the inline
 * log level. A new instance starts with the full default binding list. After loading,
 * OnDeserialized merges in defaults for any action the loaded list lacks, without taking over keys
 * the user has already bound. DefaultKeybindings is also the fallback Keymap.FromBindings uses
 * when it is given a null or empty list.
 */
using System.ComponentModel;

namespace OpenTap.Ai.Cli.Tui;

[Display("CLI", "Settings for the interactive AI CLI", Order: 15)]
[SettingsGroup("AI", false)]
[Browsable(false)]
public class CliSettings : ComponentSettings<CliSettings>, IDeserializedCallback
{
    [Display("Bindings", "Keyboard shortcuts. Each entry maps a key token to an action. Clear a key to leave its action unbound. Missing actions receive their defaults when settings load; existing bindings are preserved.",
        Group: "Keybindings", Order: -10000)]
    public List<KeyBinding> Keybindings { get; set; }

    /// <summary>
    /// Runs after the settings are deserialized, so a file written before an action existed still
    /// ends up with that action present.
    /// </summary>
    void IDeserializedCallback.OnDeserialized() => MergeMissingActions();

    private void MergeMissingActions()
    {
        // A missing list becomes empty, so every default action is then added.
        Keybindings ??= [];
        // A binding without an action has no meaning, so discard it before restoring a
        // complete action-indexed set.
        Keybindings.RemoveAll(binding => binding.Action == KeyAction.None);
        // Keys are compared in canonical form, so "Ctrl+A" and "ctrl+a" collide. Empty keys
        // canonicalize to null and are excluded, so an unbound row reserves no key.
        HashSet<KeyAction> actionsBound = Keybindings.Select(binding => binding.Action).ToHashSet();
        HashSet<string> keysUsed = Keybindings
            .Select(binding => Keymap.Canonicalize(binding.Key))
            .Where(key => key != null)
            .ToHashSet();

        // actionsBound is not updated inside this loop, so an action with two default keys
        // (InsertNewline) gets both rows when it is missing.
        foreach (KeyBinding defaultBinding in DefaultKeybindings())
        {
            if (actionsBound.Contains(defaultBinding.Action))
                continue;

            string key = Keymap.Canonicalize(defaultBinding.Key);
            // If the default key is free it is used and reserved. Otherwise the action is added
            // with an empty key, leaving it visibly unbound instead of taking over a key the user
            // already uses. For example, if ctrl+a is bound to Quit and MoveLineStart is absent,
            // MoveLineStart is added with "".
            Keybindings.Add(new KeyBinding(key != null && keysUsed.Add(key) ? defaultBinding.Key : "", defaultBinding.Action));
        }
    }

    [Display("Bell On Attention", "Ring the terminal bell (ASCII BEL) when an agent turn finishes or the agent requests permission or other user input, so you get a notification while the terminal is in the background.",
        Group: "Notifications", Order: -10000)]
    public bool BellOnTurnComplete { get; set; } = true;

    [Display("Show Reasoning", "Display the model's reasoning/thinking stream in the UI, rendered dim and subordinate to the answer. The reasoning is always retained in the conversation history regardless of this setting; this only controls display.",
        Group: "Display", Order: -10000)]
    public bool ShowReasoning { get; set; } = true;

    [Display("Show Log Messages", "Minimum OpenTAP log level to display inline with the conversation history.",
        Group: "Display", Order: -10000)]
    public LogEventType ShowLogMessages { get; set; } = LogEventType.Warning;

    public CliSettings()
    {
        Keybindings = DefaultKeybindings();
    }

    /// <summary>
    /// Each call builds a fresh list, so callers can modify the result freely.
    /// </summary>
    public static List<KeyBinding> DefaultKeybindings() => new()
    {
        new KeyBinding("ctrl+a", KeyAction.MoveLineStart),
        new KeyBinding("ctrl+e", KeyAction.MoveLineEnd),
        new KeyBinding("ctrl+b", KeyAction.MoveCharLeft),
        new KeyBinding("ctrl+f", KeyAction.MoveCharRight),
        new KeyBinding("ctrl+d", KeyAction.Eof),
        new KeyBinding("ctrl+u", KeyAction.KillToLineStart),
        new KeyBinding("ctrl+k", KeyAction.KillToLineEnd),
        new KeyBinding("ctrl+w", KeyAction.DeleteWordBackward),
        new KeyBinding("ctrl+p", KeyAction.Prev),
        new KeyBinding("ctrl+n", KeyAction.Next),
        new KeyBinding("ctrl+g", KeyAction.OpenInEditor),
        new KeyBinding("shift+enter", KeyAction.InsertNewline),
        new KeyBinding("alt+enter", KeyAction.InsertNewline),
        new KeyBinding("enter", KeyAction.Submit),
        new KeyBinding("tab", KeyAction.AcceptCompletion),
        new KeyBinding("ctrl+c", KeyAction.ClearInput),
        new KeyBinding("ctrl+q", KeyAction.Quit),
        new KeyBinding("esc", KeyAction.CancelTurn),
        new KeyBinding("pageup", KeyAction.ScrollPageUp),
        new KeyBinding("pagedown", KeyAction.ScrollPageDown),
        new KeyBinding("alt+f", KeyAction.FollowTranscript),
        new KeyBinding("alt+up", KeyAction.PreviousTool),
        new KeyBinding("alt+down", KeyAction.NextTool),
        new KeyBinding("alt+space", KeyAction.ToggleTool),
        new KeyBinding("ctrl+l", KeyAction.SwitchModel),
        new KeyBinding("alt+s", KeyAction.ListSessions),
        new KeyBinding("alt+n", KeyAction.NewSession),
        new KeyBinding("alt+t", KeyAction.RestartSession),
    };
}
