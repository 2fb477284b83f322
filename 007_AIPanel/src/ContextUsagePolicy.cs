namespace AIPanel
{
    /// <summary>The context-window warning bands, so the same thresholds drive every colour change and note.</summary>
    internal static class ContextUsagePolicy
    {
        /// <summary>Where the mid warning starts (inclusive).</summary>
        public const double WarningFraction = 0.60d;
        /// <summary>Where the strong warning starts (inclusive).</summary>
        public const double CriticalFraction = 0.80d;

        static readonly RingColor NormalColor = new RingColor(0x00, 0x78, 0xD4);
        static readonly RingColor WarningColor = new RingColor(0xEA, 0x58, 0x0C);
        static readonly RingColor CriticalColor = new RingColor(0xDC, 0x26, 0x26);

        /// <summary>The ring's stroke colour for <paramref name="fraction"/> — a normal blue before the warning band, then orange and red at and past its thresholds (<see cref="ContextUsagePolicy.WarningFraction"/> and <see cref="ContextUsagePolicy.CriticalFraction"/>). Pure policy, no WPF type.</summary>
        public static RingColor Color(double fraction)
        {
            // Checks run from the highest band down, so a fraction at or past 0.80 is critical
            // rather than warning; fractions over 1 stay critical.
            if (fraction >= CriticalFraction) return CriticalColor;
            if (fraction >= WarningFraction) return WarningColor;
            return NormalColor;
        }

        /// <summary>Status note for the current `<paramref name="fraction"/>` band — `null` below <see cref="ContextUsagePolicy.WarningFraction"/>.</summary>
        public static string Note(double fraction)
        {
            if (fraction >= CriticalFraction) return "The context window is nearly full.";
            if (fraction >= WarningFraction) return "Over half the context window is used.";
            return null;
        }
    }

    /// <summary>A plain RGB stroke colour, kept free of WPF types.</summary>
    internal readonly record struct RingColor(byte R, byte G, byte B);
}
