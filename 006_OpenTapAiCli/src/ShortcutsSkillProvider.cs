/*
 * Publishes a single skill whose markdown body is rebuilt from the current key bindings every time
 * it is read, rather than loaded from a file. GetSkills and GetAvailableSkills advertise that one
 * entry at a fixed location. ReadAsync and StreamSkillContentAsync serve its content.
 * StreamSkillContentAsync returns null for any other location, and ReadAsync turns that null into
 * a not-found error. Generating the content reads the bindings, builds an action-to-key map from
 * them and renders it as grouped markdown tables. Reading the skill never asks the user for
 * approval.
 */
using System.Runtime.CompilerServices;
using System.Text;
using OpenTap.Ai.Cli.Tui;
using OpenTap.Ai.Models;

namespace OpenTap.Ai.Cli;

/// <summary>
/// A dynamic skill describing the user's configured TUI keyboard shortcuts. Unlike a static <c>SKILL.md</c>
/// file, the body is generated on demand from the live <see cref="CliSettings"/>
/// bindings, so it always reflects the user's current configuration.
/// </summary>
[Display("keyboard-shortcuts",
    "Dynamic skill describing the user's configured TUI keyboard shortcuts")]
public class ShortcutsSkillProvider : ISkillProvider, IResourceProvider
{
    /// <summary>
    /// StreamSkillContentAsync compares against this string ordinally. The advertised SkillInfo and
    /// ReadAsync's uri.AbsoluteUri must therefore match it exactly, or the read fails as not found.
    /// </summary>
    private const string Location = "skill://keyboard-shortcuts/SKILL.md";

    public string Scheme => "skill";

    public IReadOnlyList<SkillInfo> GetSkills(IterationContext context) => [.. GetAvailableSkills(context)];

    /// <summary>
    /// Reads are served with no prompt; the request below only describes them as read-level access
    /// to this provider.
    /// </summary>
    public bool RequiresApproval(Uri uri, ToolCallContext context) => false;

    public ToolPermissionRequest GetApprovalRequest(Uri uri, ToolCallContext context)
        => ToolPermissionRequest.ForProvider("skill", "keyboard-shortcuts", ToolPermissionLevel.Read);

    /// <summary>
    /// Concatenates every streamed chunk into one text/markdown content item. A null stream,
    /// meaning a location this provider does not serve, becomes a ToolException instead of an empty
    /// result.
    /// </summary>
    public async Task<IReadOnlyList<ResourceContent>> ReadAsync(Uri uri, IterationContext context, CancellationToken ct)
    {
        var chunks = StreamSkillContentAsync(uri.AbsoluteUri, ct) ?? throw new ToolException($"Skill '{uri}' was not found.");
        var text = new StringBuilder();
        await foreach (var chunk in chunks) text.Append(chunk);
        return [new TextResourceContent(uri.AbsoluteUri, text.ToString(), "text/markdown")];
    }

    /// <summary>
    /// The iteration context is not consulted, so every caller sees the same one-item list.
    /// </summary>
    public IEnumerable<SkillInfo> GetAvailableSkills(IterationContext iteration)
    {
        return
        [
            new SkillInfo("keyboard-shortcuts",
                "Describes the user's currently-configured TUI keyboard shortcuts (the keys for switching "
                + "models, managing sessions, editing input, quitting, etc.). Use when the user asks which "
                + "key does something, or how to do something via a shortcut.",
                Location)
        ];
    }

    /// <summary>
    /// Returns null instead of an empty stream for unknown locations, so callers can tell "not
    /// served here" apart from "empty skill".
    /// </summary>
    public IAsyncEnumerable<string>? StreamSkillContentAsync(string location, CancellationToken ct)
    {
        if (!string.Equals(location, Location, StringComparison.Ordinal))
            return null;
        return GenerateContent(ct);
    }

    private static async IAsyncEnumerable<string> GenerateContent([EnumeratorCancellation] CancellationToken ct)
    {
        // Yield first so the stream's async-local session context (installed downstream per chunk) is captured
        // instead of whatever the caller's synchronous lookup had active.
        await Task.Yield();
        // The bindings are read here, when the stream is enumerated, not when it is created. Each
        // read therefore reflects the settings at that moment.
        yield return Render(ReadBindings());
    }

    /// <summary>The configured bindings, or the defaults when unavailable (e.g. settings not yet saved).</summary>
    private static List<KeyBinding> ReadBindings()
    {
        try
        {
            // A missing settings object, a null list, an empty list or any exception while reading
            // all lead to the defaults below.
            var configured = ComponentSettings<CliSettings>.Current?.Keybindings;
            if (configured is { Count: > 0 })
                return configured;
        }
        catch
        {
            // Fall through to defaults.
        }
        return CliSettings.DefaultKeybindings();
    }

    private static string Render(List<KeyBinding> bindings)
    {
        // If several bindings share an action, the indexer overwrites, so the last one in the list
        // is the key that gets shown.
        var keyForAction = new Dictionary<KeyAction, string>();
        foreach (var binding in bindings)
            keyForAction[binding.Action] = binding.Key;

        var sb = new StringBuilder();
        sb.Append("---\n");
        sb.Append("name: keyboard-shortcuts\n");
        sb.Append("description: The user's configured TUI keyboard shortcuts.\n");
        sb.Append("---\n\n");
        sb.Append("# Keyboard Shortcuts\n\n");
        sb.Append("These are the keyboard shortcuts currently configured for this agent's TUI, ");
        sb.Append("read live from the user's settings. When the user asks how to do something or ");
        sb.Append("which key triggers an action, answer using the table below. The user can ");
        sb.Append("customize these under the \"CLI\" settings (the \"Bindings\" list).\n\n");

        // Groups are rendered in this fixed order. Within a group, any action with no bound key is
        // left out.
        AppendGroup(sb, keyForAction, "Slash-command shortcuts",
            (KeyAction.SwitchModel, "Switch the active model (same as the /model command)."),
            (KeyAction.ListSessions, "List saved sessions (/sessions)."),
            (KeyAction.NewSession, "Start a new session (/new)."),
            (KeyAction.RestartSession, "Restart the current session (/restart)."));

        AppendGroup(sb, keyForAction, "REPL control",
            (KeyAction.ClearInput, "Clear the input buffer."),
            (KeyAction.CancelTurn, "Remove the newest pending message; when none are queued, cancel the in-progress agent turn."),
            (KeyAction.Quit, "Quit the agent cleanly."),
            (KeyAction.Eof, "Signal end-of-input on an empty line."));

        AppendGroup(sb, keyForAction, "Editing",
            (KeyAction.Submit, "Submit the current line, or queue steering input while the agent is running."),
            (KeyAction.MoveLineStart, "Move the caret to the start of the line."),
            (KeyAction.MoveLineEnd, "Move the caret to the end of the line."),
            (KeyAction.MoveCharLeft, "Move the caret one character left."),
            (KeyAction.MoveCharRight, "Move the caret one character right."),
            (KeyAction.MoveWordLeft, "Move the caret one word left."),
            (KeyAction.MoveWordRight, "Move the caret one word right."),
            (KeyAction.DeleteCharForward, "Delete the character at the caret."),
            (KeyAction.DeleteCharBackward, "Delete the character before the caret."),
            (KeyAction.KillToLineStart, "Delete from the caret to the start of the line."),
            (KeyAction.KillToLineEnd, "Delete from the caret to the end of the line."),
            (KeyAction.DeleteWordBackward, "Delete the word before the caret."),
            (KeyAction.Prev, "Select the previous completion, move up an input line, or recall the previous history entry."),
            (KeyAction.Next, "Select the next completion, move down an input line, or recall the next history entry."),
            (KeyAction.OpenInEditor, "Open the current buffer in $EDITOR."));

        return sb.ToString();
    }

    private static void AppendGroup(StringBuilder sb, IReadOnlyDictionary<KeyAction, string> keyForAction,
        string title, params (KeyAction Action, string Description)[] rows)
    {
        // Rows keep the order in which they were passed. If none of a group's actions has a key,
        // the group's heading and table are both omitted.
        var present = rows.Where(r => keyForAction.ContainsKey(r.Action)).ToList();
        if (present.Count == 0)
            return;

        sb.Append("## ").Append(title).Append("\n\n");
        sb.Append("| Key | Action |\n");
        sb.Append("| --- | --- |\n");
        foreach (var (action, description) in present)
            sb.Append("| `").Append(keyForAction[action]).Append("` | ").Append(description).Append(" |\n");
        sb.Append('\n');
    }
}
