/*
 * Holds back keystrokes that could be the start of an OSC 11 background-colour reply instead of
 * passing them straight to the forward callback. Each held key adds its text to a buffer. When the
 * buffer becomes a complete reply that TerminalTheme.TryParseBackgroundColor accepts, the keys are
 * dropped and the text goes to the received callback. When the buffer can no longer become such a
 * reply, the held keys are replayed to forward in their original order. FlushExpired has to be
 * called from outside so that a partial reply stalled for PartialTimeout is released.
 */
using System.Linq;
using System.Text;

namespace OpenTap.Ai.Cli;

/// <summary>Recognises <c>OSC 11</c> terminal background replies among synthetic key input.</summary>
internal sealed class TerminalBackgroundReplyFilter
{
    internal static readonly TimeSpan PartialTimeout = TimeSpan.FromMilliseconds(100);

    private const string Prefix = "\x1B]11;";
    private const int MaxResponseLength = 128;
    private readonly TimeProvider _clock;
    private readonly List<ConsoleKeyInfo> _keys = [];
    private readonly StringBuilder _text = new();
    private readonly Action<string> _received;
    private readonly Action? _partialExpired;
    private readonly Action<ConsoleKeyInfo> _forward;
    private long _lastKey;

    public TerminalBackgroundReplyFilter(
        Action<ConsoleKeyInfo> forward,
        Action<string> received,
        TimeProvider? clock = null,
        Action? partialExpired = null)
    {
        _forward = forward;
        _received = received;
        _partialExpired = partialExpired;
        _clock = clock ?? TimeProvider.System;
    }

    public void Handle(ConsoleKeyInfo key)
    {
        // Alt with '\' or ']' is read as ESC plus that character, so an ST terminator or an OSC
        // opener that arrives as an Alt chord still matches the text.
        string text = (key.Modifiers & ConsoleModifiers.Alt) != 0 && key.KeyChar is '\\' or ']'
            ? "\x1B" + key.KeyChar
            : key.KeyChar.ToString();

        // Treat a lone ']' as the start of an OSC reply whose ESC was dropped.
        if (_keys.Count == 0 && text == "]")
            text = "\x1B]";

        // Only ESC or ESC ] can open a held sequence. Any other key that arrives while nothing is
        // held goes straight through.
        if (_keys.Count == 0 && text is not "\x1B" and not "\x1B]")
        {
            _forward(key);
            return;
        }

        _keys.Add(key);
        _text.Append(text);
        _lastKey = _clock.GetTimestamp();

        string value = _text.ToString();
        // While the buffer is shorter than the prefix, keys stay held only as long as the buffer
        // is still a start of ESC ] 1 1 ;. For example, ESC followed by 'x' fails the check, and
        // both keys are replayed.
        if (value.Length < Prefix.Length)
        {
            if (!Prefix.StartsWith(value, StringComparison.Ordinal))
                Replay();
            return;
        }
        // The 128-character cap bounds how much input can be held back.
        if (!value.StartsWith(Prefix, StringComparison.Ordinal) || value.Length > MaxResponseLength)
        {
            Replay();
            return;
        }

        // A trailing '\' completes an ST terminator (ESC \). A complete reply that fails to parse
        // is replayed instead of being swallowed.
        if (value.EndsWith('\a') || value.EndsWith('\\'))
        {
            if (TerminalTheme.TryParseBackgroundColor(value, out _))
            {
                Clear();
                _received(value);
            }
            else
                Replay();
            return;
        }

        // A trailing ESC may be the first half of ST, so it is removed before the payload check.
        string payload = value[Prefix.Length..];
        if (payload.EndsWith('\x1B'))
            payload = payload[..^1];

        // Keys stay held while the payload could still grow into a valid reply: a start of "rgb:",
        // "rgb:" followed by hex digits and slashes, or '#' followed by hex digits. For example,
        // "rgb:1a/2" waits, while "rgb:g" is replayed.
        if ("rgb:".StartsWith(payload, StringComparison.OrdinalIgnoreCase)
            || (payload.StartsWith("rgb:", StringComparison.OrdinalIgnoreCase)
                && payload[4..].All(c => Uri.IsHexDigit(c) || c == '/'))
            || (payload.StartsWith('#') && payload[1..].All(Uri.IsHexDigit)))
        {
            return;
        }

        Replay();
    }

    public void FlushExpired()
    {
        // Elapsed time is measured from the last held key, not the first.
        if (_keys.Count > 0 && _clock.GetElapsedTime(_lastKey) >= PartialTimeout)
        {
            Replay();
            _partialExpired?.Invoke();
        }
    }

    private void Replay()
    {
        // The keys are copied and the buffer is cleared before forwarding, so the filter is
        // already empty while the replay runs.
        var keys = _keys.ToArray();
        Clear();
        foreach (var key in keys)
            _forward(key);
    }

    private void Clear()
    {
        _keys.Clear();
        _text.Clear();
    }
}
