/*
 * Adds Ctrl+A and Ctrl+C shortcuts to a ListBox through an attached boolean property. Setting the
 * property to true on a ListBox registers a tunnelling KeyDown handler, and setting it to false
 * removes that handler again. Ctrl+A selects every item, but only in Multiple selection mode.
 * Ctrl+C copies the Message property of each selected item to the window's clipboard, one item per
 * line.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using System;
using System.Text;

namespace Keysight.SmartInstaller.Behaviors;

public static class ListBoxBehavior
{
    public static readonly AttachedProperty<bool> EnableListBoxKeyShortcutsProperty =
        AvaloniaProperty.RegisterAttached<Control, bool>(
            "EnableListBoxKeyShortcuts",
            typeof(ListBoxBehavior),
            false);

    public static void SetEnableListBoxKeyShortcuts(AvaloniaObject element, bool value) 
        => element.SetValue(EnableListBoxKeyShortcutsProperty, value);
        
    public static bool GetEnableListBoxKeyShortcuts(AvaloniaObject element) 
        => element.GetValue(EnableListBoxKeyShortcutsProperty);

    static ListBoxBehavior()
    {
        // The class handler fires only when the value changes on a ListBox, so setting it on any
        // other Control stores the value but has no effect.
        EnableListBoxKeyShortcutsProperty.Changed.AddClassHandler<ListBox>((listBox, e) =>
        {
            if ((bool)e.NewValue!)
            {
                // Tunnel routing lets this handler see the key before handlers on the ListBox's
                // children or on bubbling routes do.
                listBox.AddHandler(InputElement.KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
            }
            else
            {
                listBox.RemoveHandler(InputElement.KeyDownEvent, OnKeyDown);
            }
        });
    }

    private static async void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (sender is ListBox listBox)
        {
            // HasFlag also matches when other modifiers are held, so Ctrl+Shift+A is treated like
            // Ctrl+A.
            if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
            {
                if (e.Key == Key.A)
                {
                    if (listBox.SelectionMode == SelectionMode.Multiple)
                    {
                        // Clearing first makes the final selection exactly the item list, in item
                        // order, with no duplicates left over from the earlier selection.
                        listBox.SelectedItems.Clear();
                        foreach (var item in listBox.Items)
                        {
                            listBox.SelectedItems.Add(item);
                        }
                        e.Handled = true;
                    }
                }
                else if (e.Key == Key.C)
                {
                    if (listBox.SelectedItems.Count > 0)
                    {
                        var sb = new StringBuilder();
                        foreach (var item in listBox.SelectedItems!)
                        {
                            // Message is looked up by reflection on each item's runtime type. A
                            // null item, a missing property or a null value each add an empty
                            // line, so the line count always equals the selection count.
                            var msg = item?.GetType().GetProperty("Message")?.GetValue(item)?.ToString() ?? string.Empty;
                            sb.AppendLine(msg);
                        }
                        
                        var topLevel = TopLevel.GetTopLevel(listBox);
                        // If there is no top level or no clipboard, nothing is copied and the key
                        // stays unhandled.
                        if (topLevel?.Clipboard is { } clipboard)
                        {
                            await clipboard.SetTextAsync(sb.ToString());
                            e.Handled = true;
                        }
                    }
                }
            }
        }
    }
}
