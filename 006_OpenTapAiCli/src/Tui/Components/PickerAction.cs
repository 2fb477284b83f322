/*
 * PickerItem pairs a value with its search text and a render callback that takes the value, a
 * selected flag and an int. PickerAction describes a key-bound command by id, hint and token
 * predicate, and says whether it needs a selected item. Control builds a PickerAction bound to a
 * Ctrl+letter key.
 */
namespace OpenTap.Ai.Cli.Tui.Components;

public sealed class PickerItem<T>
{
    /// <summary>
    /// Adapts a two-argument renderer by ignoring the int argument.
    /// </summary>
    public PickerItem(T value, string searchText, Func<T, bool, string> render)
        : this(value, searchText, (item, selected, _) => render(item, selected))
    {
    }

    public PickerItem(T value, string searchText, Func<T, bool, int, string> render)
    {
        Value = value;
        // A null search text becomes "".
        SearchText = searchText ?? "";
        Render = render;
    }

    public T Value { get; }
    public string SearchText { get; }
    public Func<T, bool, int, string> Render { get; }
}

public sealed class PickerAction<T>
{
    public PickerAction(string id, string hint, Func<AnsiInput.Token, bool> matches, bool requiresSelection = true)
    {
        Id = id;
        Hint = hint;
        Matches = matches;
        RequiresSelection = requiresSelection;
    }

    public string Id { get; }
    public string Hint { get; }
    public Func<AnsiInput.Token, bool> Matches { get; }
    public bool RequiresSelection { get; }

    public static PickerAction<T> Control(char c, string id, string label, bool requiresSelection = true)
    {
        // Lowercased so that 'K' and 'k' give the same binding. For example, Control('k', "del",
        // "Delete") gives the hint "Ctrl+K Delete" and matches Control tokens whose Character is
        // 'k'.
        var normalized = char.ToLowerInvariant(c);
        return new(id, $"Ctrl+{char.ToUpperInvariant(normalized)} {label}", token =>
            token.Key == AnsiInput.Key.Control && token.Character == normalized,
            requiresSelection);
    }
}
