/*
 * Turns a ConsoleKeyInfo into the character sequence a terminal would send. The output uses forms
 * AnsiInput.Read can decode: bare control bytes, xterm CSI with a modifier parameter, and CSI-u
 * for a modified Enter. Keys with neither a special case nor a printable KeyChar produce an empty
 * string.
 */
namespace OpenTap.Ai.Cli.Tui;

/// <summary>Translates a pressed key into the byte sequence a terminal would send for it.</summary>
public static class KeyDecoder
{
    /// <summary>
    /// Encodes a key as the byte run a terminal would send. Control keys keep their
    /// traditional bytes, modified cursor keys keep xterm's parameter form, and anything without a
    /// byte form comes back empty.
    /// </summary>
    public static string Encode(ConsoleKeyInfo key)
    {
        bool ctrl = (key.Modifiers & ConsoleModifiers.Control) != 0;
        bool alt = (key.Modifiers & ConsoleModifiers.Alt) != 0;
        bool shift = (key.Modifiers & ConsoleModifiers.Shift) != 0;

        switch (key.Key)
        {
            case ConsoleKey.Enter:
                // The modifier parameter is 1 plus shift 1, alt 2 and ctrl 4. For example,
                // Shift+Enter gives "\x1b[13;2u", which AnsiInput decodes as Enter with KeyToken
                // "shift+enter".
                return (shift || alt || ctrl)
                    ? "\x1b[13;" + (1 + (shift ? 1 : 0) + (alt ? 2 : 0) + (ctrl ? 4 : 0)) + "u"
                    : "\r";
            case ConsoleKey.Tab:
                return (key.Modifiers & ConsoleModifiers.Shift) == 0 ? "\t" : "\x1b[Z";
            case ConsoleKey.Backspace:
                return "\x7f";
            case ConsoleKey.Delete:
                return "\x1b[3~";
            case ConsoleKey.Escape:
                return "\x1b";
            case ConsoleKey.LeftArrow:
                return Csi("1", 'D', key.Modifiers);
            case ConsoleKey.RightArrow:
                return Csi("1", 'C', key.Modifiers);
            case ConsoleKey.UpArrow:
                return Csi("1", 'A', key.Modifiers);
            case ConsoleKey.DownArrow:
                return Csi("1", 'B', key.Modifiers);
            case ConsoleKey.Home:
                return Csi("1", 'H', key.Modifiers);
            case ConsoleKey.End:
                return Csi("1", 'F', key.Modifiers);
            case ConsoleKey.PageUp:
                return Csi("5", '~', key.Modifiers);
            case ConsoleKey.PageDown:
                return Csi("6", '~', key.Modifiers);
        }

        // ConsoleKey.A equals 'A' (65), so Ctrl+C becomes 67 - 65 + 1 = 3, the matching control
        // byte.
        if (ctrl && key.Key >= ConsoleKey.A && key.Key <= ConsoleKey.Z)
            return ((char)((int)key.Key - 'A' + 1)).ToString();
        // Anything else passes through only as a printable KeyChar. For example, a function key
        // whose KeyChar is '\0' yields "".
        return key.KeyChar >= ' ' && key.KeyChar != 127 ? key.KeyChar.ToString() : "";
    }

    private static string Csi(string number, char final, ConsoleModifiers modifiers)
    {
        int modifier = 1 + ((modifiers & ConsoleModifiers.Shift) != 0 ? 1 : 0)
                         + ((modifiers & ConsoleModifiers.Alt) != 0 ? 2 : 0)
                         + ((modifiers & ConsoleModifiers.Control) != 0 ? 4 : 0);
        // With no modifier, letter finals drop the number ("\x1b[A"), while '~' keys keep it
        // ("\x1b[5~"). With a modifier both use number;modifier, for example Ctrl+Up gives
        // "\x1b[1;5A".
        return modifier == 1 && final != '~'
            ? "\x1b[" + final
            : modifier == 1
                ? "\x1b[" + number + "~"
                : "\x1b[" + number + ";" + modifier + final;
    }
}
