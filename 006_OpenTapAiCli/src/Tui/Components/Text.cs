/*
 * Renders a block of text as lines no wider than the given width. Lines are either wrapped with
 * ANSI codes kept, or split on newlines and truncated, and they can be dimmed. Render caches the
 * result for the last width. Each setter that changes a value, and each non-empty Append, calls
 * Invalidate to drop the cache.
 */
using System;

namespace OpenTap.Ai.Cli.Tui.Components;

public class Text : IComponent
{
    private string _content;
    private bool _wrap;
    private bool _dim;
    private string[]? _cached;
    private int _cachedWidth = -1;

    public Text(string content = "", bool wrap = true)
    {
        _content = content ?? "";
        _wrap = wrap;
    }

    public string Content
    {
        get => _content;
        set
        {
            // An equal value returns early and keeps the cache; null is stored as an empty string.
            if (_content == value) return;
            _content = value ?? "";
            Invalidate();
        }
    }

    public bool Wrap
    {
        get => _wrap;
        set
        {
            if (_wrap == value) return;
            _wrap = value;
            Invalidate();
        }
    }

    public bool Dim
    {
        get => _dim;
        set
        {
            if (_dim == value) return;
            _dim = value;
            Invalidate();
        }
    }

    public void Append(string text)
    {
        if (string.IsNullOrEmpty(text)) return;
        _content += text;
        Invalidate();
    }

    public void Invalidate()
    {
        _cachedWidth = -1;
        _cached = null;
    }

    public string[] Render(int width)
    {
        width = Math.Max(1, width);
        if (_cached != null && _cachedWidth == width)
            return _cached;

        // Dimming first strips the existing ANSI codes, so inner resets or colors cannot cancel
        // the dim added below.
        string content = _dim ? TextMeasure.StripAnsi(_content) : _content;
        string[] result;
        if (_wrap)
        {
            result = TextMeasure.WrapTextWithAnsi(content, width).ToArray();
        }
        else
        {
            // CRLF is turned into LF before the split, so no line keeps a trailing carriage
            // return.
            string[] raw = TextMeasure.ExpandTabs(content).Replace("\r\n", "\n").Split('\n');
            result = new string[raw.Length];
            for (int i = 0; i < raw.Length; i++)
                result[i] = TextMeasure.VisibleWidth(raw[i]) > width ? TextMeasure.TruncateToWidth(raw[i], width, false, true) : raw[i];
        }

        if (_dim)
        {
            // Each line is dimmed and reset on its own, so every row starts dim whatever row comes
            // before it.
            for (int i = 0; i < result.Length; i++)
                result[i] = "\x1b[2m" + result[i] + "\x1b[0m";
        }

        _cached = result;
        _cachedWidth = width;
        return result;
    }
}
