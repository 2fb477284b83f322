/*
 * On Windows, replaces a ScrollViewer's default wheel scrolling with offsets that WheelScrollMath
 * computes from the wheel delta, the system wheel-lines setting and the viewport height. Wheel
 * events no more than 150 ms apart form one gesture. A gesture's steps build on a stored target
 * rather than on the current offset, so quick notches add up even before the view catches up.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace AIPanel
{
    public static class WheelScrollBehavior
    {
        public static readonly DependencyProperty ProportionalProperty = DependencyProperty.RegisterAttached(
            "Proportional", typeof(bool), typeof(WheelScrollBehavior),
            new PropertyMetadata(false, OnProportionalChanged));

        /// <summary>
        /// Per-viewer gesture state, keyed weakly like the scroll-to-bottom table.
        /// </summary>
        private static readonly ConditionalWeakTable<ScrollViewer, Gesture> Gestures = new();

        private sealed class Gesture
        {
            public double Target;
            public int LastTimestamp;
            public bool Precise;
        }

        private const int GestureGapMilliseconds = 150;

        public static bool GetProportional(DependencyObject obj) => (bool)obj.GetValue(ProportionalProperty);
        public static void SetProportional(DependencyObject obj, bool value) => obj.SetValue(ProportionalProperty, value);

        private static void OnProportionalChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not ScrollViewer sv)
                return;

            if (!OperatingSystem.IsWindows())
                return;

            // Detaching first keeps repeated true settings from subscribing twice.
            sv.PreviewMouseWheel -= OnPreviewMouseWheel;

            if ((bool)e.NewValue)
                sv.PreviewMouseWheel += OnPreviewMouseWheel;
        }

        private static void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is not ScrollViewer sv || e.Delta == 0)
                return;

            var gesture = Gestures.GetValue(sv, _ => new Gesture());

            var elapsed = e.Timestamp - gesture.LastTimestamp;
            // A negative elapsed time starts a new gesture. For example, a previous event at 1000
            // and this one at 1100 gives 100, which is within 150, so the gesture continues.
            var mid = elapsed >= 0 && elapsed <= GestureGapMilliseconds;
            gesture.LastTimestamp = e.Timestamp;

            if (!mid)
                gesture.Precise = false;
            // Once any event in a gesture is judged precise, the rest of the gesture moves half as
            // far until a gap ends it.
            gesture.Precise |= WheelScrollMath.IsPrecise(e.Delta);

            var offset = WheelScrollMath.OffsetDelta(e.Delta, SystemParameters.WheelScrollLines, sv.ViewportHeight);
            if (gesture.Precise)
                offset *= 0.5;

            var baseline = mid ? gesture.Target : sv.VerticalOffset;
            gesture.Target = WheelScrollMath.Clamp(baseline + offset, sv.ScrollableHeight);

            sv.ScrollToVerticalOffset(gesture.Target);
            // Marking the event handled keeps the viewer's own wheel scrolling from adding a
            // second move.
            e.Handled = true;
        }
    }
}
