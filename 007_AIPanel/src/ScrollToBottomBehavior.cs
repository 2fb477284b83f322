/*
 * Keeps a ScrollViewer pinned to its bottom while the AutoScroll flag is true, and switches that
 * flag from the user's own scrolling. Enabling attaches wheel, key, scroll bar drag and scroll bar
 * command handlers. Each handler either clears AutoScroll at once or queues a check at Input
 * priority. That check sets the flag true only if the offset did not move up and ends within 24
 * units of the bottom. While the flag is true, ScrollChanged pulls the view back whenever it
 * drifts more than half a unit from the bottom. ScrollToBottom also queues one more correction per
 * viewer at Loaded priority, so layout that finishes later is still followed.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

namespace AIPanel
{
    public static class ScrollToBottomBehavior
    {
        /// <summary>
        /// Setting this true on a ScrollViewer attaches the handlers and setting it false detaches
        /// them; on any other element it does nothing.
        /// </summary>
        public static readonly DependencyProperty EnabledProperty = DependencyProperty.RegisterAttached(
            "Enabled", typeof(bool), typeof(ScrollToBottomBehavior),
            new PropertyMetadata(false, OnEnabledChanged));

        /// <summary>
        /// Defaults to true and binds two-way, so a bound source sees the changes the handlers
        /// make; switching it to true jumps to the bottom at once.
        /// </summary>
        public static readonly DependencyProperty AutoScrollProperty = DependencyProperty.RegisterAttached(
            "AutoScroll", typeof(bool), typeof(ScrollToBottomBehavior),
            new FrameworkPropertyMetadata(true,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnAutoScrollChanged));

        /// <summary>
        /// One Pending flag per viewer, keyed weakly so the table does not keep a discarded viewer
        /// alive.
        /// </summary>
        private static readonly ConditionalWeakTable<ScrollViewer, Pending> Pendings = new();

        public static bool GetEnabled(DependencyObject obj) => (bool)obj.GetValue(EnabledProperty);
        public static void SetEnabled(DependencyObject obj, bool value) => obj.SetValue(EnabledProperty, value);

        public static bool GetAutoScroll(DependencyObject obj) => (bool)obj.GetValue(AutoScrollProperty);
        public static void SetAutoScroll(DependencyObject obj, bool value) => obj.SetValue(AutoScrollProperty, value);

        /// <summary>
        /// Loose tolerance for judging whether the user stopped at the bottom.
        /// </summary>
        private const double AtBottomTolerance = 24;
        /// <summary>
        /// Tight tolerance for deciding whether a correction scroll is still needed.
        /// </summary>
        private const double CorrectionEpsilon = 0.5;

        private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not ScrollViewer sv)
                return;

            if ((bool)e.NewValue)
            {
                sv.ScrollChanged += OnScrollChanged;
                // handledEventsToo lets this handler still see wheel input that an inner element
                // already marked handled.
                sv.AddHandler(UIElement.PreviewMouseWheelEvent, (MouseWheelEventHandler)OnPreviewMouseWheel,
                    handledEventsToo: true);
                sv.PreviewKeyDown += OnPreviewKeyDown;
                sv.AddHandler(ScrollBar.ScrollEvent, (ScrollEventHandler)OnScrollBarScroll);
                CommandManager.AddPreviewExecutedHandler(sv, OnScrollBarCommand);
            }
            else
            {
                sv.ScrollChanged -= OnScrollChanged;
                sv.RemoveHandler(UIElement.PreviewMouseWheelEvent, (MouseWheelEventHandler)OnPreviewMouseWheel);
                sv.PreviewKeyDown -= OnPreviewKeyDown;
                sv.RemoveHandler(ScrollBar.ScrollEvent, (ScrollEventHandler)OnScrollBarScroll);
                CommandManager.RemovePreviewExecutedHandler(sv, OnScrollBarCommand);
            }
        }

        private static void OnAutoScrollChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ScrollViewer sv && (bool)e.NewValue)
                ScrollToBottom(sv);
        }

        private static void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is not ScrollViewer sv)
                return;

            // A positive delta scrolls up, away from the bottom, so following stops at once; a
            // downward scroll is only re-evaluated.
            if (e.Delta > 0)
                SetAutoScroll(sv, false);

            ReevaluateAfterScroll(sv);
        }

        private static void OnScrollBarScroll(object sender, ScrollEventArgs e)
        {
            if (sender is not ScrollViewer sv)
                return;

            SetAutoScroll(sv, false);
            ReevaluateAfterScroll(sv);
        }

        private static void OnScrollBarCommand(object sender, ExecutedRoutedEventArgs e)
        {
            if (sender is not ScrollViewer sv)
                return;

            // Only commands owned by ScrollBar count as user scrolling; any other command is left
            // alone.
            if (e.Command is not RoutedCommand cmd || cmd.OwnerType != typeof(ScrollBar))
                return;

            SetAutoScroll(sv, false);
            ReevaluateAfterScroll(sv);
        }

        private static void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (sender is not ScrollViewer sv)
                return;

            switch (e.Key)
            {
                // Upward keys leave the bottom, End returns to it, and downward keys are judged
                // after the scroll lands; other keys are ignored.
                case Key.PageUp or Key.Home or Key.Up:
                    SetAutoScroll(sv, false);
                    break;
                case Key.End:
                    SetAutoScroll(sv, true);
                    break;
                case Key.PageDown or Key.Down:
                    ReevaluateAfterScroll(sv);
                    break;
            }
        }

        private sealed class Pending
        {
            public bool Queued;
        }

        /// <summary>
        /// Reads the offset before the scroll is applied and compares it afterwards. For example,
        /// with before 500, after 590 and ScrollableHeight 600, the offset did not drop and 10 is
        /// within 24, so AutoScroll becomes true; an offset of 480 afterwards makes it false.
        /// </summary>
        private static void ReevaluateAfterScroll(ScrollViewer sv)
        {
            var before = sv.VerticalOffset;
            sv.Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
                SetAutoScroll(sv, sv.VerticalOffset >= before && IsAtBottom(sv, AtBottomTolerance)));
        }

        private static void OnScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (sender is not ScrollViewer sv)
                return;

            // ScrollChanged bubbles up from nested scroll viewers, so only this viewer's own
            // changes are acted on.
            if (e.OriginalSource != sv)
                return;

            // Growing content raises ScrollableHeight and leaves the offset behind; this pulls it
            // back while following.
            if (GetAutoScroll(sv) && !IsAtBottom(sv, CorrectionEpsilon))
                ScrollToBottom(sv);
        }

        private static void ScrollToBottom(ScrollViewer sv)
        {
            sv.ScrollToBottom();

            // The Queued flag merges repeated calls before the dispatcher runs into one deferred
            // check.
            var pending = Pendings.GetValue(sv, _ => new Pending());
            if (pending.Queued)
                return;
            pending.Queued = true;

            // At Loaded priority the layout has run, so a second ScrollToBottom reaches the real
            // end. AutoScroll is checked again because the user may have scrolled away in the
            // meantime.
            sv.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
            {
                pending.Queued = false;
                if (GetAutoScroll(sv) && !IsAtBottom(sv, CorrectionEpsilon))
                    sv.ScrollToBottom();
            });
        }

        /// <summary>
        /// Distance from the bottom compared with the tolerance; for example, with ScrollableHeight
        /// 600 and offset 599.7 the distance is 0.3, which is within 0.5.
        /// </summary>
        private static bool IsAtBottom(ScrollViewer sv, double tolerance) =>
            sv.ScrollableHeight - sv.VerticalOffset <= tolerance;
    }
}
