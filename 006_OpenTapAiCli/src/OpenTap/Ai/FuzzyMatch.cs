namespace OpenTap.Ai;

/// <summary>Scores how well a piece of text matches a search query; lower is better, <see cref="int.MaxValue"/> is a miss.</summary>
internal static class FuzzyMatch
{
    /// <summary>
    /// Exact match 0, prefix 10, substring 100 plus index, subsequence 1000 plus the end position.
    /// "bar" in "foobar" scores 103; "fb" in "foobar" matches at 0 and 3, scoring 1004.
    /// </summary>
    public static int Score(string text, string query)
    {
        if (string.IsNullOrWhiteSpace(query)) return 100; // no query: neutral
        text ??= "";
        if (string.Equals(text, query, StringComparison.OrdinalIgnoreCase)) return 0;
        if (text.StartsWith(query, StringComparison.OrdinalIgnoreCase)) return 10;
        var index = text.IndexOf(query, StringComparison.OrdinalIgnoreCase);
        if (index >= 0) return 100 + index;
        // Subsequence fallback: each query character must appear in the text, in order.
        var position = 0;
        foreach (var ch in query)
        {
            var found = text.IndexOf(ch.ToString(), position, StringComparison.OrdinalIgnoreCase);
            if (found < 0) return int.MaxValue;
            position = found + 1;
        }
        return 1000 + position;
    }
}
