/*
 * Minimal terminal abstraction: size in columns and rows, raw output, and a resize notification.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace OpenTap.Ai.Cli.Tui;

public interface ITerminal
{
    int Columns { get; }
    int Rows { get; }
    void Write(string data);
    event Action? Resized;
}
