/*
 * Turns key events and raw characters into whole input units for the forward callback. Plain
 * characters pass through one at a time, escape sequences are buffered until complete, and a
 * bracketed paste arrives as one string. Handle(char) holds the state machine. FlushExpired
 * releases an incomplete sequence after PartialTimeout so that a lone Escape still arrives, and
 * Complete drains everything at end of input. MouseReport separately parses one SGR mouse report.
 */
using System.Text;

namespace OpenTap.Ai.Cli.Tui;

internal readonly record struct MouseReport(int Button, int Column, int Row, bool Released)
{
    public static bool TryParse(string data, out MouseReport report)
    {
        report = default;
        // The shortest valid report is "\x1b[<0;1;1M", which is nine characters. A final 'm' marks
        // a release, and the 1-based coordinates become 0-based.
        if (!data.StartsWith("\x1b[<", StringComparison.Ordinal) || data.Length < 9
            || data[^1] is not ('M' or 'm'))
            return false;
        var parts = data[3..^1].Split(';');
        if (parts.Length != 3 || !int.TryParse(parts[0], out var button) || button < 0
            || !int.TryParse(parts[1], out var column) || column < 1
            || !int.TryParse(parts[2], out var row) || row < 1)
            return false;
        report = new MouseReport(button, column - 1, row - 1, data[^1] == 'm');
        return true;
    }
}

internal sealed class TerminalInputDecoder
{
    internal static readonly TimeSpan PartialTimeout = TimeSpan.FromMilliseconds(100);

    private Action<string> _forward;
    private readonly StringBuilder _pending = new();
    private readonly StringBuilder _paste = new();
    private readonly TimeProvider _clock;
    private bool _inPaste;
    private long _lastKey;

    public TerminalInputDecoder(Action<string> forward, TimeProvider? clock = null)
    {
        _forward = forward;
        _clock = clock ?? TimeProvider.System;
    }

    public void Handle(ConsoleKeyInfo key)
    {
        var encoded = _inPaste ? EncodePasteKey(key) : EncodePreservingAlt(key);
        foreach (var character in encoded)
            Handle(character);
    }

    internal void HandleRaw(char character)
    {
        // A lone pending Escape followed by Enter, Backspace or Delete is sent on its own first,
        // so the two keys are not merged into one Alt sequence.
        if (_pending.Length == 1 && _pending[0] == '\x1b' && character is '\r' or '\n' or '\b' or '\x7f')
            Flush();
        Handle(character);
    }

    public void FlushExpired()
    {
        if (_pending.Length > 0 && _clock.GetElapsedTime(_lastKey) >= PartialTimeout)
            Flush();
    }

    public void Flush()
    {
        if (_pending.Length <= 0)
            return;
        var value = _pending.ToString();
        _pending.Clear();
        // The paste-start marker is swallowed, and the characters that follow go to _paste instead
        // of being forwarded.
        if (value == "\x1b[200~")
        {
            _inPaste = true;
            _paste.Clear();
        }
        else
            _forward(value);
    }

    public void Complete()
    {
        Flush();
        if (_inPaste)
            FlushPaste();
    }

    private void Handle(char c)
    {
        if (_inPaste)
        {
            _paste.Append(c);
            // Paste text is kept verbatim, including newlines and escapes, until the end marker
            // appears. The marker is then cut off, and FlushPaste re-wraps the whole paste.
            if (_paste.Length >= "\x1b[201~".Length && EndsWith(_paste, "\x1b[201~"))
            {
                _paste.Length -= "\x1b[201~".Length;
                FlushPaste();
            }
            return;
        }
        if (_pending.Length == 0)
        {
            if (c != '\x1b')
            {
                _forward(c.ToString());
                return;
            }
            _pending.Append(c);
            _lastKey = _clock.GetTimestamp();
            return;
        }
        _pending.Append(c);
        _lastKey = _clock.GetTimestamp();
        // A leading double Escape makes the introducer two characters long. For example, ESC [ A
        // is forwarded whole once its final byte 'A' arrives, while ESC a is flushed at once as an
        // Alt combination.
        var escapeIntroducerLength = _pending[1] == '\x1b' ? 2 : 1;
        if (_pending.Length == 2 && c == '\x1b')
            return;
        // After two Escapes, a character other than 'O' or '[' splits the buffer: both Escapes are
        // flushed together, and the character is then handled alone.
        if (_pending.Length == 3 && escapeIntroducerLength == 2 && c is not ('O' or '['))
        {
            _pending.Length = 2;
            Flush();
            Handle(c);
        }
        else if (_pending.Length == escapeIntroducerLength + 1 && c is not ('O' or '['))
            Flush();
        else if (_pending.Length > escapeIntroducerLength + 1 && c is >= '@' and <= '~')
            Flush();
    }

    private void FlushPaste()
    {
        _forward("\x1b[200~" + _paste + "\x1b[201~");
        _paste.Clear();
        _inPaste = false;
    }

    private static bool EndsWith(StringBuilder value, string suffix)
    {
        var start = value.Length - suffix.Length;
        for (var i = 0; i < suffix.Length; i++)
        {
            if (value[start + i] != suffix[i])
                return false;
        }
        return true;
    }

    // Bracketed paste needs key chars, not ConsoleKey encodings.
    private static string EncodePasteKey(ConsoleKeyInfo key)
    {
        // Alt still adds an Escape prefix here, unless the character is already an Escape.
        string value = key.KeyChar.ToString();
        return (key.Modifiers & ConsoleModifiers.Alt) == 0 || value.StartsWith('\x1b')
            ? value
            : "\x1b" + value;
    }

    private static string EncodePreservingAlt(ConsoleKeyInfo key)
    {
        var value = KeyDecoder.Encode(key);
        // The Escape prefix for Alt is added only to printable characters whose encoding does not
        // already start with Escape.
        return (key.Modifiers & ConsoleModifiers.Alt) != 0
                && key.KeyChar >= ' '
                && key.KeyChar != '\x7f'
                && !value.StartsWith('\x1b')
            ? "\x1b" + value
            : value;
    }
}
