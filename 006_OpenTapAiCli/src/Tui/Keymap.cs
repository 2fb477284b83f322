namespace OpenTap.Ai.Cli.Tui;

public sealed class Keymap
{
    private readonly Dictionary<string, KeyAction> _map;

    public Keymap(IEnumerable<(string key, KeyAction action)> bindings)
    {
        _map = new Dictionary<string, KeyAction>(StringComparer.Ordinal);
        foreach (var (key, action) in bindings)
        {
            string canonical = Canonicalize(key);
            // Unusable keys and None actions are dropped; if one key appears twice, the later
            // binding wins.
            if (canonical != null && action != KeyAction.None)
                _map[canonical] = action;
        }
    }

    /// <summary>
    /// Builds a keymap from the configured bindings. Keeps a usable set if the configured table is
    /// empty, as settings serialization or a manual edit can briefly leave it that way.
    /// </summary>
    public static Keymap FromBindings(IEnumerable<KeyBinding> bindings)
    {
        List<KeyBinding> configured = bindings?.ToList();
        // Null or empty falls back to the defaults, but a list made up only of unbound entries
        // still yields an empty map.
        if (configured is null || configured.Count == 0)
            configured = CliSettings.DefaultKeybindings();
        return new Keymap(configured.Select(b => (b.Key, b.Action)));
    }

    /// <summary>Uses the documented default bindings.</summary>
    public static Keymap CreateDefault() => FromBindings(CliSettings.DefaultKeybindings());

    /// <summary>
    /// Resolves the action bound to a normalized key token, if any.
    /// </summary>
    public bool TryResolve(string keyToken, out KeyAction action)
    {
        // Lookup is ordinal, so keyToken must already be canonical, as the tokens from
        // WithModifiers and Normalize are.
        if (string.IsNullOrEmpty(keyToken))
        {
            action = KeyAction.None;
            return false;
        }

        return _map.TryGetValue(keyToken, out action);
    }

    /// <summary>Returns every normalized token currently bound to the action.</summary>
    public IEnumerable<string> GetKeys(KeyAction action)
    {
        // This scans the whole map; an action can have several keys, and the order is not defined.
        return from binding in _map where binding.Value == action select binding.Key;
    }

    /// <summary>
    /// Normalizes a raw control character into the canonical token form
    /// (e.g. "ctrl+q", "esc", "enter") used by the configurable keymap.
    /// </summary>
    public static string Normalize(char c) => c switch
    {
        '\n' or '\r' => "enter",
        '\t' => "tab",
        '\u001b' => "esc",
        '\u0008' or '\u007f' => "backspace",
        >= (char)1 and <= (char)26 => "ctrl+" + (char)('a' + (c - 1)),
        _ => null,
    };

    /// <summary>
    /// For an Alt-modified character, returns the alt-token form (e.g. "esc+q" -> "alt+q"),
    /// else null.
    /// </summary>
    public static string NormalizeAlt(char c)
    {
        if (c == ' ')
            return "alt+space";
        // Only printable ASCII is mapped; letters are lowercased, so Alt+Shift+S resolves the same
        // as alt+s.
        return c is >= '!' and <= '~' ? "alt+" + char.ToLowerInvariant(c) : null;
    }

    /// <summary>
    /// The order ctrl, alt, shift must match Canonicalize, or decoded tokens would never match
    /// configured bindings.
    /// </summary>
    internal static string WithModifiers(string key, bool ctrl, bool alt, bool shift)
    {
        string token = "";
        if (ctrl) token += "ctrl+";
        if (alt) token += "alt+";
        if (shift) token += "shift+";
        return token + key;
    }

    /// <summary>
    /// Canonicalizes a raw binding token by sorting its modifier prefixes
    /// (ctrl, alt, shift) so "Alt+Ctrl+S" and "CTRL+ALT+S" resolve to the same key.
    /// Returns null for empty input.
    /// </summary>
    public static string Canonicalize(string token)
    {
        if (string.IsNullOrWhiteSpace(token)) return null;
        // Empty entries are removed, so "ctrl++" leaves no key part and yields null, which means
        // "+" itself cannot be bound.
        var parts = token.Trim().ToLowerInvariant().Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0) return null;

        bool ctrl = false, alt = false, shift = false;
        string key = null;
        foreach (var p in parts)
        {
            switch (p)
            {
                case "ctrl" or "control": ctrl = true; break;
                case "alt" or "meta" or "option": alt = true; break;
                case "shift": shift = true; break;
                default: key = p; break; // last non-modifier token is the key
            }
        }
        if (key == null) return null;

        var sb = new System.Text.StringBuilder();
        if (ctrl) sb.Append("ctrl+");
        if (alt) sb.Append("alt+");
        if (shift) sb.Append("shift+");
        sb.Append(key);
        return sb.ToString();
    }
}
