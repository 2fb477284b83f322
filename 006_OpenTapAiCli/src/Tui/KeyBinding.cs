/*
 * One settings row pairing a key token with a KeyAction. An empty Key canonicalizes to null, which
 * CliSettings treats as unbound and Keymap skips.
 */
namespace OpenTap.Ai.Cli.Tui;

public class KeyBinding
{
    [Display("Action", "The action this key triggers.", Order: -10000)]
    public KeyAction Action { get; set; }

    [Display("Key", "Normalized key token, e.g. \"ctrl+q\", \"esc\", \"alt+s\". Modifiers (ctrl/alt/shift) come first, joined with '+', then the key name. Leave empty to keep the action unbound; removing its row restores its default when settings load.", Order: -10000)]
    public string Key { get; set; } = "";

    public KeyBinding() { }

    public KeyBinding(string key, KeyAction action)
    {
        Key = key;
        Action = action;
    }

    public override string ToString() => $"{Key} -> {Action}";
}
