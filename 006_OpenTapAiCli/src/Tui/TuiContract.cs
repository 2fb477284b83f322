/*
 * Core TUI contracts: components render to lines at a given width and can be invalidated, and
 * optional interfaces add focus, raw input handling and terminal height; KeyAction names the
 * editing, navigation, session and transcript actions that keys can map to.
 */
namespace OpenTap.Ai.Cli.Tui;

public interface IComponent
{
    string[] Render(int width);
    void Invalidate();
}

public interface IFocusable
{
    bool Focused { get; set; }
}

public interface IInputHandler
{
    void HandleInput(string data);
}

public interface IHeightAware
{
    int TerminalRows { get; set; }
}

public enum KeyAction
{
    None,
    MoveLineStart,
    MoveLineEnd,
    MoveCharLeft,
    MoveCharRight,
    MoveWordLeft,
    MoveWordRight,
    DeleteCharForward,
    DeleteCharBackward,
    KillToLineStart,
    KillToLineEnd,
    DeleteWordBackward,
    Prev,
    Next,
    InsertNewline,
    OpenInEditor,
    Submit,
    ClearInput,
    Quit,
    CancelTurn,
    Eof,
    SwitchModel,
    ListSessions,
    NewSession,
    RestartSession,
    AcceptCompletion,
    ScrollPageUp,
    ScrollPageDown,
    FollowTranscript,
    PreviousTool,
    NextTool,
    ToggleTool
}
