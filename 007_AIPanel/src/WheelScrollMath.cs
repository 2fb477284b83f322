using System;
using System.Linq;

namespace AIPanel;

/// <summary>
/// Pure math helpers for the chat pane's smoothed wheel scroll, extracted so they are unit-testable
/// without constructing a window or simulating mouse-wheel messages.
/// </summary>
internal static class WheelScrollMath
{
    // Standard Win32 convention: one wheel notch reports angle delta 120.
    private const double WheelDeltaPerNotch = 120.0;
    // Pixels of scroll per line when the OS is configured for line-based scrolling.
    private const double LinePixels = 16.0;

    // Precise-device (touchpad) events report small fractional deltas, so damp them down.
    internal const double PreciseScale = 0.5;


    /// <summary>
    /// An event belongs to a precise (touchpad) device when its delta is not a whole number of
    /// classic wheel notches.
    /// </summary>
    internal static bool IsPrecise(int delta) => delta % (int)WheelDeltaPerNotch != 0;


    /// <summary>
    /// The change to apply to the scroll target (before the caller scales any precise-device
    /// component and clamps) for one wheel event of angle delta <paramref name="delta"/>, given the OS's
    /// wheel-scroll-lines setting (<c>-1</c> means whole-page scrolling) and the current viewport
    /// height.
    /// </summary>
    internal static double OffsetDelta(
        int delta, int wheelScrollLines, double viewportHeight)
    {
        // With the OS default of 3 lines, one notch (delta 120) gives 3 * 16 = 48 pixels, returned
        // as -48; the page setting uses one viewport height per notch.
        var pixelsPerNotch = wheelScrollLines < 0 ? viewportHeight : wheelScrollLines * LinePixels;
        // A non-finite viewport height would otherwise turn into a non-finite target, so the event
        // is dropped instead.
        if (double.IsNaN(pixelsPerNotch) || double.IsInfinity(pixelsPerNotch))
            return 0;
        // Wheel-up (positive delta) must move the offset toward lower values (earlier content).
        return -(delta / WheelDeltaPerNotch * pixelsPerNotch);
    }


    // Keeps the accumulated scroll target inside the scrollable range so a stale target left
    // outside the bounds (for example after a fast fling) cannot leave the view apparently stuck.
    internal static double Clamp(double target, double scrollableHeight) =>
        double.IsNaN(target) || target < 0 || double.IsNaN(scrollableHeight)
            ? 0
            : Math.Min(target, scrollableHeight);
}
