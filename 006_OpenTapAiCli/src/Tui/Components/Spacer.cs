/*
 * Renders a fixed number of empty lines, clamped to zero or more, and ignores the width; the array
 * is built once and returned as the same instance until Lines changes.
 */
using System;

namespace OpenTap.Ai.Cli.Tui.Components;

public class Spacer : IComponent
{
    private int _lines;
    private string[] _cached;

    public Spacer(int lines = 1)
    {
        _lines = Math.Max(0, lines);
        _cached = BuildLines(_lines);
    }

    public int Lines
    {
        get => _lines;
        set
        {
            value = Math.Max(0, value);
            // Setting an unchanged count keeps the existing cached array.
            if (_lines == value) return;
            _lines = value;
            _cached = BuildLines(_lines);
        }
    }

    private static string[] BuildLines(int n)
    {
        if (n <= 0) return Array.Empty<string>();
        var arr = new string[n];
        for (int i = 0; i < n; i++) arr[i] = "";
        return arr;
    }

    public void Invalidate() { }

    public string[] Render(int width) => _cached;
}
