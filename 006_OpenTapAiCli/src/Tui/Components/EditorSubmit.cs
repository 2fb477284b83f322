using System;

namespace OpenTap.Ai.Cli.Tui.Components;

/// <summary>
/// Input from the interactive message editor.
/// </summary>
public sealed class EditorSubmit
{
    /// <summary>Create an editor submit from an editor KeyAction and message text.</summary>
    public EditorSubmit(KeyAction action, string text)
    {
        Action = action;
        Text = text;
    }

    /// <summary>Editor action used to submit the message.</summary>
    public KeyAction Action { get; }

    /// <summary>Submitted message text.</summary>
    public string Text { get; }
}
