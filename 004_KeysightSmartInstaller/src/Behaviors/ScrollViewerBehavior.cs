/*
 * Scrolls a ScrollViewer to its end each time its attached AutoScrollToEnd value changes. The
 * value itself is never read, so binding it to anything that changes, such as a count or the
 * latest message, triggers the scroll. Changes on other controls are ignored.
 */
using Avalonia;
using Avalonia.Controls;
using System;
using System.Reactive.Disposables;

namespace Keysight.SmartInstaller.Behaviors;

public class ScrollViewerBehavior
{
    public static readonly AttachedProperty<object?> AutoScrollToEndProperty =
        AvaloniaProperty.RegisterAttached<ScrollViewerBehavior, Control, object?>(
            "AutoScrollToEnd");

    public static object? GetAutoScrollToEnd(AvaloniaObject obj) => obj.GetValue(AutoScrollToEndProperty);
    public static void SetAutoScrollToEnd(AvaloniaObject obj, object? value) => obj.SetValue(AutoScrollToEndProperty, value);

    static ScrollViewerBehavior()
    {
        // The subscription is made once for the class and covers every element.
        AutoScrollToEndProperty.Changed.Subscribe(OnAutoScrollChanged);
    }

    private static void OnAutoScrollChanged(AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Sender is ScrollViewer scrollViewer)
        {
            scrollViewer.ScrollToEnd();
        }
    }
}
