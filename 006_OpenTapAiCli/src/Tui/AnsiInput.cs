/*
 * Decodes one key at a time from a string of raw terminal input. It handles printable characters,
 * Enter and Backspace, Ctrl+letter control bytes, ESC-prefixed Alt characters, and CSI/SS3
 * sequences, including the CSI-u form. Read returns a Token and reports through next the index
 * just past what it consumed, so a caller walks the input by feeding next back in as start.
 * Modifier flags come from ParseModifiers, and Keymap.WithModifiers turns a named key plus
 * modifiers into the token string used for binding lookup.
 */
using System.Text;

namespace OpenTap.Ai.Cli.Tui;

/// <summary>
/// Decodes raw terminal input into typed key tokens, treating every byte as untrusted.
/// </summary>
public static class AnsiInput
{
    /// <summary>Decodes one key from <paramref name="data"/> at <paramref name="start"/>.</summary>
    public static Token Read(string data, int start, out int next)
    {
        // Every single-character return below relies on this default of one character consumed.
        // The clamp keeps next within the string.
        next = Math.Min(start + 1, data.Length);
        // The unsigned cast rejects both a negative start and a start at or past the end in one
        // comparison.
        if ((uint)start >= (uint)data.Length)
            return new Token(Key.Unknown);

        char character = data[start];
        if (character is '\r' or '\n')
            return new Token(Key.Enter);
        // Ctrl+H sends 8, so it comes back as Backspace and never as Control 'h'. Likewise CR and
        // LF were already taken as Enter above.
        if (character is (char)127 or (char)8)
            return new Token(Key.Backspace);
        if (character is >= ' ' and not (char)127)
            return new Token(Key.Character, character);
        if (character != (char)27)
        {
            // Bytes 1..26 are Ctrl plus a letter: for example, 3 gives 'a' + 2 = 'c'. Tab (9)
            // lands here as Control 'i', while 0 and 28..31 fall through to Unknown.
            if (character is >= (char)1 and <= (char)26)
            {
                char letter = (char)('a' + (character - 1));
                return new Token(Key.Control, letter, Ctrl: true);
            }
            return new Token(Key.Unknown);
        }
        // A lone ESC at the end of the data is the Escape key itself.
        if (start + 1 >= data.Length)
            return new Token(Key.Escape);

        char marker = data[start + 1];
        // ESC ESC followed by '[' or 'O' is treated as Alt plus a sequence. Shifting start by one
        // lets the rest of the parse see the inner sequence, with Alt carried in prefixAlt. ESC
        // ESC followed by anything else reaches the Alt-character branch with ESC as the
        // character.
        bool prefixAlt = marker == (char)27
            && start + 2 < data.Length && (data[start + 2] == 'O' || data[start + 2] == '[');
        if (prefixAlt)
        {
            start++;
            marker = data[start + 1];
        }

        if (marker == '[' || marker == 'O')
        {
            int index = start + 2;
            StringBuilder parameters = new();

            // CSI parameter/intermediate bytes run 0x20..0x3F, final bytes 0x40..0x7E. Any byte
            // outside the final range is consumed as a parameter, so a malformed paste byte never
            // terminates the sequence early.
            while (index < data.Length && (data[index] < '@' || data[index] > '~'))
            {
                parameters.Append(data[index]);
                index++;
            }

            // If the data ends before a final byte, finalByte is '\0' and next is the end of the
            // data. The partial sequence is consumed and decodes as Unknown, because no case
            // matches '\0'.
            char finalByte = index < data.Length ? data[index] : '\0';
            next = index < data.Length ? index + 1 : index;
            string paramText = parameters.ToString();
            // For example, "\x1b[1;5A" yields the parameters "1;5" with modifier 5, which sets
            // ctrl; final 'A' makes it Up, and the token becomes "ctrl+up".
            ParseModifiers(paramText, out bool ctrl, out bool alt, out bool shift);
            alt |= prefixAlt;

            // Only CSI (not SS3) with final 'u' tries the CSI-u decoder. If that decoder declines,
            // 'u' matches no case below and the key is Unknown.
            if (marker == '[' && finalByte == 'u'
                && TryReadKittyKey(paramText, ctrl, alt, shift, out Token kittyToken))
                return kittyToken;

            (Key Key, string Name) key = finalByte switch
            {
                'A' => (Key.Up, "up"),
                'B' => (Key.Down, "down"),
                'C' => (Key.Right, "right"),
                'D' => (Key.Left, "left"),
                'H' => (Key.Home, "home"),
                'F' => (Key.End, "end"),
                '~' when paramText.StartsWith("1", StringComparison.Ordinal)
                    || paramText.StartsWith("7", StringComparison.Ordinal) => (Key.Home, "home"),
                '~' when paramText.StartsWith("4", StringComparison.Ordinal)
                    || paramText.StartsWith("8", StringComparison.Ordinal) => (Key.End, "end"),
                '~' when paramText.StartsWith("3", StringComparison.Ordinal) => (Key.Delete, "delete"),
                '~' when paramText.StartsWith("5", StringComparison.Ordinal) => (Key.PageUp, "pageup"),
                '~' when paramText.StartsWith("6", StringComparison.Ordinal) => (Key.PageDown, "pagedown"),
                _ => (Key.Unknown, null),
            };

            // A token is built only for a recognised key that carries a modifier. Unmodified
            // cursor keys get a null KeyToken, so callers must map those from Key. For example,
            // ESC ESC [ A gives alt with the token "alt+up", which is also set as AltToken.
            string token = key.Name != null && (ctrl || alt || shift)
                ? Keymap.WithModifiers(key.Name, ctrl, alt, shift) : null;
            return new Token(key.Key, Ctrl: ctrl,
                AltToken: alt ? token : null, Alt: alt, Shift: shift, KeyToken: token);
        }

        // Any other character after ESC is Alt plus that character, and both characters are
        // consumed. For example, ESC 'S' gives AltToken "alt+s" because NormalizeAlt lowercases
        // it.
        next = start + 2;
        return new Token(Key.Alt, marker, AltToken: Keymap.NormalizeAlt(marker));
    }

    /// <summary>
    /// The xterm modifier sits in the second ';' field. Any ':' suffix is dropped, and a missing,
    /// non-numeric or non-positive value means no modifiers.
    /// </summary>
    private static void ParseModifiers(string parameters, out bool ctrl, out bool alt, out bool shift)
    {
        ctrl = alt = shift = false;
        string[] parts = parameters.Split(';');
        if (parts.Length < 2 || !int.TryParse(parts[1].Split(':')[0], out int modifier) || modifier < 1)
            return;
        // The value is 1 plus a bitmask: shift = 1, alt = 2, ctrl = 4. For example, 6 gives mask
        // 5, which sets shift and ctrl.
        int mask = modifier - 1;
        shift = (mask & 1) != 0;
        alt = (mask & 2) != 0;
        ctrl = (mask & 4) != 0;
    }

    // CSI-u (kitty keyboard protocol) reporting: CSI unicode-key-code[:alternates][;modifiers][:event-type]u
    private static bool TryReadKittyKey(string parameters, bool ctrl, bool alt, bool shift, out Token token)
    {
        token = default;
        // The key code is the first field, before any ':' alternates.
        string codeText = parameters.Split(';')[0].Split(':')[0];
        // Codes outside the char range are rejected, and Read then reports the key as Unknown.
        if (!int.TryParse(codeText, out int code) || code < 0 || code > char.MaxValue)
            return false;
        char ch = (char)code;

        (Key Key, string Name) named = code switch
        {
            27 => (Key.Escape, "esc"),
            13 or 57414 => (Key.Enter, "enter"),
            9 => (Key.Tab, "tab"),
            127 => (Key.Backspace, "backspace"),
            57417 => (Key.Left, "left"),
            57418 => (Key.Right, "right"),
            57419 => (Key.Up, "up"),
            57420 => (Key.Down, "down"),
            57421 => (Key.PageUp, "pageup"),
            57422 => (Key.PageDown, "pagedown"),
            57423 => (Key.Home, "home"),
            57424 => (Key.End, "end"),
            57426 => (Key.Delete, "delete"),
            >= 57344 and <= 63743 => default,
            _ when ch < ' ' || ch == 127 => default,
            _ => (Key.Character, ch == ' ' ? "space" : char.ToLowerInvariant(ch).ToString()),
        };
        // Unlisted private-use codes (57344..63743) and unlisted control characters produce no
        // name. Returning false leaves Read to report Unknown.
        if (named.Name == null)
            return false;
        // Both 13 and keypad Enter (57414) carry '\r' as their character.
        if (named.Key == Key.Enter)
            ch = '\r';
        // Character keys are reclassified by modifier: ctrl alone gives Control, alt alone gives
        // Alt, and shift or no modifier stays Character. Any other combination becomes Unknown,
        // though KeyToken still names the full combination. For example, "\x1b[97;5u" gives
        // Control 'a' with KeyToken "ctrl+a".
        if (named.Key == Key.Character)
            named.Key = ctrl && !alt && !shift ? Key.Control
                : alt && !ctrl && !shift ? Key.Alt
                : ctrl || alt ? Key.Unknown : Key.Character;

        string name = named.Name;
        // Unlike the legacy path, a token is built here even without modifiers, so a plain "a"
        // gets KeyToken "a".
        string keyToken = Keymap.WithModifiers(name, ctrl, alt, shift);
        token = new Token(named.Key, ch, Ctrl: ctrl, AltToken: alt ? keyToken : null,
            Alt: alt, Shift: shift, KeyToken: keyToken);
        return true;
    }

    public enum Key
    {
        Unknown,
        Escape,
        Enter,
        Backspace,
        Delete,
        Up,
        Down,
        Left,
        Right,
        Home,
        End,
        PageUp,
        PageDown,
        Tab,
        Character,
        Control,
        Alt
    }

    /// <summary>A decoded key.</summary>
    public readonly record struct Token(
        Key Key,
        char Character = '\0',
        bool Ctrl = false,
        string? AltToken = null,
        bool Alt = false,
        bool Shift = false,
        string? KeyToken = null);
}
