/*
 * Drives the interactive settings screens as a chain of modal views: a group picker, then either
 * an item picker for the group, with add and remove actions and a type picker for adding, or
 * straight into the settings editor. Each screen closes its own modal before opening the next, and
 * cancelling or closing steps back one level. The group picker's query and last chosen group, and
 * each group's item picker query and selection, are kept in fields so returning to a screen
 * restores where the user was. Errors from the settings model are written to the view as escaped
 * red messages and not thrown on.
 */
using OpenTap;
using OpenTap.Ai.Cli.Tui;
using OpenTap.Ai.Cli.Tui.Components;

namespace OpenTap.Ai.Cli.Settings;

/// <summary>
/// Settings group/item pickers and the embedded annotated-settings editor for the CLI REPL shell.
/// </summary>
internal sealed class SettingsUiController
{
    /// <summary>
    /// Holds the group picker's filter text and the name of the last group chosen.
    /// </summary>
    private sealed record SettingsPickerState(string Query, string? SelectedGroup);

    /// <summary>
    /// SelectedIndex holds an item's Index value, which is matched against items when the picker
    /// reopens, not a row position.
    /// </summary>
    private sealed record SettingsListPickerState(string Query, int? SelectedIndex);

    private SettingsPickerState _settingsPickerState = new("", null);
    /// <summary>
    /// Keyed by group name ignoring case, matching how group names are compared when restoring a
    /// selection.
    /// </summary>
    private readonly Dictionary<string, SettingsListPickerState> _settingsListPickerStates =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Arguments override the stored state; screens returning here pass selectedGroup so the group
    /// just left is highlighted. If enumeration fails, only the message is shown and no picker
    /// opens.
    /// </summary>
    public void Show(ReplView view, string? query = null, string? selectedGroup = null)
    {
        IReadOnlyList<AnnotatedSettingsGroup> groups;
        try
        {
            groups = AnnotatedSettingsUiModel.EnumerateGroups();
        }
        catch (Exception ex)
        {
            view.AddMarkup("[red]Failed to enumerate settings:[/] " + TerminalMarkup.Escape(ex.Message));
            return;
        }

        // Only null falls back to stored state; an empty query passed in clears the filter.
        var initialQuery = query ?? _settingsPickerState.Query;
        var restoredSelected = selectedGroup ?? _settingsPickerState.SelectedGroup;
        var picker = new Picker<AnnotatedSettingsGroup>("Settings", ToSettingsPickerItems(groups), null, initialQuery)
        {
            TerminalRows = view.Height,
            EmptyText = "No settings groups match",
            CountLabel = "groups",
        };

        // SelectFirst highlights the first group whose name matches the restored name, ignoring
        // case.
        if (!string.IsNullOrWhiteSpace(restoredSelected))
        {
            picker.SelectFirst(group => string.Equals(group.Name, restoredSelected, StringComparison.OrdinalIgnoreCase));
        }

        picker.Changed += () =>
        {
            // Typing updates only the query; the stored group changes only when a group is chosen.
            _settingsPickerState = _settingsPickerState with { Query = picker.Query };
            view.RequestRender();
        };

        picker.Cancelled += () =>
        {
            view.CloseModal(picker);
            view.AddMarkup("[dim]Settings cancelled.[/]");
            view.AddBlank();
        };

        picker.Selected += group =>
        {
            // Recorded before the modal closes so later visits to this picker highlight the chosen
            // group.
            _settingsPickerState = new SettingsPickerState(picker.Query, group.Name);
            view.CloseModal(picker);
            OpenSettingsGroup(view, group);
        };

        view.ShowModal(picker);
    }

    private static IEnumerable<Tui.Components.PickerItem<AnnotatedSettingsGroup>> ToSettingsPickerItems(
        IEnumerable<AnnotatedSettingsGroup> groups)
    {
        return groups.Select(g => new Tui.Components.PickerItem<AnnotatedSettingsGroup>(
            g,
            searchText: g.SearchText,
            render: (group, _) => RenderSettingsPickerRow(group)));
    }

    /// <summary>
    /// A row is the name, a tab, then the description wrapped in ANSI dim and reset codes; with no
    /// description the row is the name and a tab. The type and item rows below use the same layout.
    /// </summary>
    private static string RenderSettingsPickerRow(AnnotatedSettingsGroup group)
    {
        var desc = string.IsNullOrWhiteSpace(group.Description)
            ? ""
            : "\u001b[2m" + group.Description + "\u001b[0m";
        return group.Name + "\t" + desc;
    }

    /// <summary>
    /// Passing initialQuery or selectedIndex overrides the state saved for this group; passing
    /// neither restores it.
    /// </summary>
    private void OpenSettingsGroup(
        ReplView view,
        AnnotatedSettingsGroup group,
        string? initialQuery = null,
        int? selectedIndex = null)
    {
        IReadOnlyList<AnnotatedSettingsItem> items;
        try
        {
            items = AnnotatedSettingsUiModel.EnumerateItems(group);
        }
        catch (Exception ex)
        {
            view.AddMarkup("[red]Failed to open settings:[/] " + TerminalMarkup.Escape(ex.Message));
            view.AddBlank();
            return;
        }

        // A list group with no items still gets the picker so items can be added to it.
        if (items.Count == 0 && !AnnotatedSettingsUiModel.IsList(group))
        {
            OpenSettingsEditor(view, group);
            return;
        }

        // With no saved state the picker starts with an empty query and no selection.
        var state = _settingsListPickerStates.TryGetValue(group.Name, out var savedState) ? savedState : null;
        var startQuery = initialQuery ?? state?.Query ?? "";
        var restoredSelected = selectedIndex ?? state?.SelectedIndex;
        var picker = new Picker<AnnotatedSettingsItem>(
            $"Settings: {group.Name}",
            ToSettingsItemPickerItems(items),
            null,
            startQuery)
        {
            TerminalRows = view.Height,
            EmptyText = "No items match",
            CountLabel = "items",
        };

        if (restoredSelected is { } selected)
        {
            picker.SelectFirst(item => item.Index == selected);
        }

        picker.Changed += () =>
        {
            // Typing clears the stored selection, so only add, remove or choosing an item records
            // an index.
            _settingsListPickerStates[group.Name] = new SettingsListPickerState(picker.Query, null);
            view.RequestRender();
        };

        // Add works with no highlighted item; remove is offered only when one is highlighted.
        picker.AddAction(Tui.Components.PickerAction<AnnotatedSettingsItem>.Control('o', "add", "add", requiresSelection: false));
        picker.AddAction(Tui.Components.PickerAction<AnnotatedSettingsItem>.Control('r', "remove", "remove", requiresSelection: true));
        picker.Cancelled += () =>
        {
            view.CloseModal(picker);
            // Cancelling returns to the group picker with this group highlighted.
            Show(view, selectedGroup: group.Name);
        };

        picker.ActionTriggered += (action, item) =>
        {
            switch (action.Id)
            {
                case "add":
                    // The highlighted item may be null here, since add does not require a
                    // selection.
                    _settingsListPickerStates[group.Name] = new SettingsListPickerState(picker.Query, item?.Index);
                    view.CloseModal(picker);
                    ShowSettingsItemTypePicker(view, group);
                    break;
                case "remove":
                    // Guards the remove path even though the action requires a selection.
                    if (item == null) break;
                    _settingsListPickerStates[group.Name] = new SettingsListPickerState(picker.Query, item.Index);
                    // Removal ends by reopening this group, which lists the items again and
                    // restores the stored query and index.
                    RemoveSettingsListItem(view, group, item);
                    break;
            }
        };

        picker.Selected += item =>
        {
            _settingsListPickerStates[group.Name] = new SettingsListPickerState(picker.Query, item.Index);
            view.CloseModal(picker);
            // The editor's close handler later reopens this picker with the edited item's index.
            OpenSettingsEditor(view, group, item);
        };

        view.ShowModal(picker);
    }

    /// <summary>
    /// Lists the types an item can be added as; on an error or an empty list it reports it and
    /// reopens the group's item picker.
    /// </summary>
    private void ShowSettingsItemTypePicker(ReplView view, AnnotatedSettingsGroup group)
    {
        IReadOnlyList<AnnotatedSettingsItemType> types;
        try
        {
            types = AnnotatedSettingsUiModel.EnumerateItemTypes(group);
        }
        catch (Exception ex)
        {
            view.AddMarkup("[red]Failed to list item types:[/] " + TerminalMarkup.Escape(ex.Message));
            view.AddBlank();
            OpenSettingsGroup(view, group);
            return;
        }

        if (types.Count == 0)
        {
            view.AddMarkup("[yellow]No addable item types for " + TerminalMarkup.Escape(group.Name) + ".[/]");
            view.AddBlank();
            OpenSettingsGroup(view, group);
            return;
        }

        // Starts with an empty query on every visit; no state is kept for this picker.
        var picker = new Picker<AnnotatedSettingsItemType>(
            $"{group.Name}: add item",
            ToSettingsItemTypePickerItems(types),
            null,
            "")
        {
            TerminalRows = view.Height,
            EmptyText = "No item types match",
            CountLabel = "types",
        };

        picker.Changed += view.RequestRender;
        picker.Cancelled += () =>
        {
            view.CloseModal(picker);
            OpenSettingsGroup(view, group);
        };

        picker.Selected += type =>
        {
            view.CloseModal(picker);
            AddSettingsListItem(view, group, type);
        };

        view.ShowModal(picker);
    }

    private static IEnumerable<Tui.Components.PickerItem<AnnotatedSettingsItemType>> ToSettingsItemTypePickerItems(
        IEnumerable<AnnotatedSettingsItemType> types)
    {
        return types.Select(t => new Tui.Components.PickerItem<AnnotatedSettingsItemType>(
            t,
            searchText: t.SearchText,
            render: (type, _) => RenderSettingsItemTypePickerRow(type)));
    }

    private static string RenderSettingsItemTypePickerRow(AnnotatedSettingsItemType type)
    {
        var desc = string.IsNullOrWhiteSpace(type.Description)
            ? ""
            : "\u001b[2m" + type.Description + "\u001b[0m";
        return type.Name + "\t" + desc;
    }

    /// <summary>
    /// A newly added item opens straight in the editor; if adding fails, the message is shown and
    /// the group's item picker reopens.
    /// </summary>
    private void AddSettingsListItem(
        ReplView view,
        AnnotatedSettingsGroup group,
        AnnotatedSettingsItemType type)
    {
        try
        {
            var item = AnnotatedSettingsUiModel.AddItem(group, type);
            OpenSettingsEditor(view, group, item);
        }
        catch (Exception ex)
        {
            view.AddMarkup("[red]Failed to add item:[/] " + TerminalMarkup.Escape(ex.Message));
            view.AddBlank();
            OpenSettingsGroup(view, group);
        }
    }

    /// <summary>
    /// A failed removal is reported, but the group is reopened either way so the user stays in the
    /// list.
    /// </summary>
    private void RemoveSettingsListItem(ReplView view, AnnotatedSettingsGroup group, AnnotatedSettingsItem item)
    {
        try
        {
            AnnotatedSettingsUiModel.RemoveItem(group, item);
        }
        catch (Exception ex)
        {
            view.AddMarkup("[red]Failed to remove item:[/] " + TerminalMarkup.Escape(ex.Message));
            view.AddBlank();
        }

        OpenSettingsGroup(view, group);
    }

    private static IEnumerable<Tui.Components.PickerItem<AnnotatedSettingsItem>> ToSettingsItemPickerItems(
        IEnumerable<AnnotatedSettingsItem> items)
    {
        return items.Select(i => new Tui.Components.PickerItem<AnnotatedSettingsItem>(
            i,
            searchText: i.SearchText,
            render: (item, _) => RenderSettingsItemPickerRow(item)));
    }

    private static string RenderSettingsItemPickerRow(AnnotatedSettingsItem item)
    {
        var desc = string.IsNullOrWhiteSpace(item.Description)
            ? ""
            : "\u001b[2m" + item.Description + "\u001b[0m";
        return item.DisplayName + "\t" + desc;
    }

    /// <summary>
    /// With no item the whole group is opened; with an item only that item. If opening fails, the
    /// message is the only thing shown and no settings screen reopens.
    /// </summary>
    private void OpenSettingsEditor(ReplView view, AnnotatedSettingsGroup group, AnnotatedSettingsItem? item = null)
    {
        AnnotatedSettingsDocument doc;
        try
        {
            doc = item == null
                ? AnnotatedSettingsUiModel.Open(group)
                : AnnotatedSettingsUiModel.OpenItem(group, item);
        }
        catch (Exception ex)
        {
            view.AddMarkup("[red]Failed to open settings:[/] " + TerminalMarkup.Escape(ex.Message));
            view.AddBlank();
            return;
        }

        var editor = new Tui.Components.SettingsEditor(doc) { TerminalRows = view.Height };
        editor.Changed += view.RequestRender;
        // Closing a group-level editor returns to the group picker; closing an item editor returns
        // to the item picker with that item highlighted.
        editor.Closed += () =>
        {
            view.CloseModal(editor);
            if (item == null)
            {
                Show(view, selectedGroup: group.Name);
            }
            else
            {
                OpenSettingsGroup(view, group, selectedIndex: item.Index);
            }
        };

        view.ShowModal(editor);
    }
}
