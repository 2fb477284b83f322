using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace AIPanel
{
    // Imperative focus + commit for chat-panel surfaces (settings edit fields + chat input). Focus is
    // driven by changing FocusRequest; leaving a field runs the CommitCommand.
    public static class FocusBehavior
    {
        public static readonly DependencyProperty FocusRequestProperty =
            DependencyProperty.RegisterAttached(
                "FocusRequest",
                typeof(object),
                typeof(FocusBehavior),
                new PropertyMetadata(null, OnFocusRequestChanged));

        public static readonly DependencyProperty CommitCommandProperty =
            DependencyProperty.RegisterAttached(
                "CommitCommand",
                typeof(ICommand),
                typeof(FocusBehavior),
                new PropertyMetadata(null, OnCommitCommandChanged));

        public static object GetFocusRequest(DependencyObject obj) => obj.GetValue(FocusRequestProperty);
        public static void SetFocusRequest(DependencyObject obj, object value) => obj.SetValue(FocusRequestProperty, value);

        public static ICommand GetCommitCommand(DependencyObject obj) => (ICommand)obj.GetValue(CommitCommandProperty);
        public static void SetCommitCommand(DependencyObject obj, ICommand value) => obj.SetValue(CommitCommandProperty, value);

        static void OnCommitCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not FrameworkElement fe)
                return;

            // Always unhook first, so re-setting or swapping the command never adds a second
            // handler. A null command leaves the element unhooked.
            fe.LostKeyboardFocus -= OnLostKeyboardFocus;
            if (e.NewValue != null)
                fe.LostKeyboardFocus += OnLostKeyboardFocus;
        }

        static void OnLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (sender is not DependencyObject source)
                return;

            // Moving focus between two elements bound to the same focus request is not a commit;
            // the commit fires only when focus lands outside both.
            if (IsTwinOf(source, e.NewFocus as DependencyObject))
                return;

            // Read from the element that lost focus, so each field commits through its own
            // binding.
            var command = GetCommitCommand(source);
            if (command != null && command.CanExecute(null))
                command.Execute(null);
        }

        // True when `other` is a distinct element bound to the very same FocusRequest object as `element`.
        static bool IsTwinOf(DependencyObject element, DependencyObject other)
        {
            // A null new focus, or the element itself, is never a twin, so the commit runs.
            if (other == null || ReferenceEquals(other, element))
                return false;

            var key = GetFocusRequest(element);
            // A null FocusRequest never pairs elements, so two fields without a request each
            // commit normally.
            return key != null && ReferenceEquals(GetFocusRequest(other), key);
        }

        /// <summary>
        /// True when element is scope itself or a visual descendant of it.
        /// </summary>
        static bool IsWithin(DependencyObject scope, DependencyObject element)
        {
            if (ReferenceEquals(scope, element))
                return true;

            try
            {
                return scope is Visual parent && element is Visual child && parent.IsAncestorOf(child);
            }
            catch
            {
                // Any failure in the ancestor check counts as inside, so the focus request still
                // applies.
                return true;
            }
        }

        static void OnFocusRequestChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Clearing the request never moves focus. The callback only fires on a changed value,
            // so a caller must set a different object to refocus.
            if (e.NewValue == null || d is not FrameworkElement fe)
                return;

            // A request that is itself an element only applies to elements inside it.
            if (e.NewValue is DependencyObject origin && !IsWithin(origin, fe))
                return;

            // Deferred to Input priority so it runs after pending layout and render work, letting
            // a field that just appeared take focus.
            fe.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                // A failed focus attempt is dropped silently and leaves focus where it was.
                try
                {
                    // A twin already holds the focus — re-grabbing here would commit its edit.
                    if (IsTwinOf(fe, Keyboard.FocusedElement as DependencyObject))
                        return;

                    // Focus() returns false when the element can't take focus. In that case
                    // nothing is selected.
                    if (!fe.Focus())
                        return;

                    // Selecting all lets typing replace the current value.
                    if (fe is System.Windows.Controls.TextBox tb)
                        tb.SelectAll();
                }
                catch
                {
                }
            }));
        }
    }
}
