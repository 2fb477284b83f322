using System;

namespace OpenTap.Ai;

/// <summary>Small subsequence matcher shared by plugin discovery searches.</summary>
internal static class FuzzyMatch
{
    /// <summary>Scores name/keyword fit; lower is better, <see cref="int.MaxValue"/> means no match.</summary>
    public static int Score(string text, string query)
    {
        if (string.IsNullOrWhiteSpace(query))
            return 100;

        // A null text is treated as empty, so it can still match.
        text ??= "";
        if (string.Equals(text, query, StringComparison.OrdinalIgnoreCase))
            return 0;
        if (text.StartsWith(query, StringComparison.OrdinalIgnoreCase))
            return 10;

        var contains = text.IndexOf(query, StringComparison.OrdinalIgnoreCase);
        // Substring hits rank by offset: "volt" in "CntToVolt" scores 105.
        if (contains >= 0)
            return 100 + contains;

        // Keep subsequence matches useful for names such as CntToVolt -> cnt_to_volt.
        var position = 0;
        foreach (var c in query)
        {
            var next = text.IndexOf(c.ToString(), position, StringComparison.OrdinalIgnoreCase);
            if (next < 0)
                return int.MaxValue;
            position = next + 1;
        }

        // Subsequence hits rank after all substring hits; position is one past the last matched
        // character, so earlier, tighter matches score lower.
        return 1000 + position;
    }
}
