/*
 * Setting OpensOnClick to true subscribes one shared static click handler to a button, and
 * clearing it unsubscribes; each click then anchors the button's existing ContextMenu to it and
 * opens it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace AIPanel
{
    // Makes a button that already declares a ContextMenu pop it open on left-click. ContextMenus default to
    // right-click only. The menu is anchored below the button.
    public static class DropDownButtonBehavior
    {
        public static readonly DependencyProperty OpensOnClickProperty =
            DependencyProperty.RegisterAttached(
                "OpensOnClick",
                typeof(bool),
                typeof(DropDownButtonBehavior),
                new PropertyMetadata(false, OnOpensOnClickChanged));

        public static bool GetOpensOnClick(DependencyObject obj) => (bool)obj.GetValue(OpensOnClickProperty);
        public static void SetOpensOnClick(DependencyObject obj, bool value) => obj.SetValue(OpensOnClickProperty, value);

        /// <summary>
        /// Only ButtonBase targets are wired. The callback runs only when the value actually
        /// changes, so setting true again does not subscribe twice.
        /// </summary>
        static void OnOpensOnClickChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not ButtonBase button)
                return;

            if ((bool)e.NewValue)
                button.Click += OnClick;
            else
                button.Click -= OnClick;
        }

        static void OnClick(object sender, RoutedEventArgs e)
        {
            // A sender that isn't a FrameworkElement, or that has no ContextMenu, makes the click
            // do nothing.
            if (sender is not FrameworkElement fe || fe.ContextMenu is not ContextMenu menu)
                return;

            // Target and placement are set before IsOpen so the menu opens anchored below this
            // button.
            menu.PlacementTarget = fe;
            menu.Placement = PlacementMode.Bottom;
            menu.IsOpen = true;
        }
    }
}
