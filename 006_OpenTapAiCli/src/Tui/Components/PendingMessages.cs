/*
 * Shows the queued steering messages as a numbered panel, read fresh from the supplied delegate on
 * every Render. When the queue is empty it takes up no rows. The panel subtitle names the first
 * key bound to CancelTurn and is left out when no key is bound.
 */
namespace OpenTap.Ai.Cli.Tui.Components;

/// <summary>The queued steering messages as a <see cref="FlatPanel"/> that appears above the editor.</summary>
internal sealed class PendingMessages : IComponent
{
    private readonly Func<IReadOnlyList<string>> _messages;
    private readonly Keymap _keymap;

    public PendingMessages(Func<IReadOnlyList<string>> messages, Keymap keymap)
    {
        _messages = messages;
        _keymap = keymap;
    }

    public string[] Render(int width)
    {
        var messages = _messages();
        // An empty array means the component takes up no lines.
        if (messages.Count == 0)
            return [];
        var cancel = _keymap.GetKeys(KeyAction.CancelTurn).FirstOrDefault();
        var panel = UserMessagePanel.Create(
            $"Pending Steering Messages ({messages.Count})",
            cancel == null ? null : $"· {cancel} removes newest");
        for (var i = 0; i < messages.Count; i++)
            panel.Add(UserMessagePanel.Content($"{i + 1}. {messages[i]}"));
        return panel.Render(width);
    }

    /// <summary>
    /// Does nothing because nothing is cached; each Render reads the delegate again.
    /// </summary>
    public void Invalidate()
    {
    }
}
