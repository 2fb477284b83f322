/*
 * Turns the JSON arguments of the "edit" and "write" tool calls into a flat list of diff lines,
 * with header lines, by passing each old/new text pair to TextDiff.Compute with 2 as its final
 * argument. TryFormat parses the arguments, picks the path for the header through ShortenPath,
 * builds the lines, and lets Finish decide whether any added or removed line makes the result
 * worth showing. Unhandled tool names, blank or malformed JSON, a non-object root, a missing
 * "content" or "edits" value, or a diff with no changes all return false with lines left null.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace AIPanel
{
    /// <summary>
    /// P179: presents the built-in pi.dev file-editing tools as reviewable diffs.
    /// Stateless and free of WPF/panel dependencies, so it is unit-testable without a harness.
    /// </summary>
    public static class EditToolFormatter
    {
        /// <summary>True for the file-editing tools this formatter replaces with a diff.</summary>
        public static bool Handles(string toolName)
        {
            // Only these two names match, ignoring case; any other tool name makes TryFormat
            // return false immediately.
            return string.Equals(toolName, "edit", StringComparison.OrdinalIgnoreCase)
                || string.Equals(toolName, "write", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Compute a diff for <paramref name="argumentsJson"/>. Returns false when there is nothing
        /// meaningful to show — a zero-change call — so the caller falls back to the ordinary tool body.
        /// </summary>
        public static bool TryFormat(string toolName, string argumentsJson, out IReadOnlyList<DiffLine> lines, out string shortPath)
        {
            // Both outputs are set before any early return, so a false result always leaves lines
            // null and shortPath empty.
            lines = null;
            shortPath = string.Empty;
            if (!Handles(toolName) || string.IsNullOrWhiteSpace(argumentsJson))
                return false;

            JsonDocument document;
            // Malformed JSON is reported as "nothing to show" rather than thrown, so a broken tool
            // call falls back to the ordinary body.
            try { document = JsonDocument.Parse(argumentsJson); }
            catch (JsonException) { return false; }

            // Every JsonElement read below belongs to this document, so all parsing must finish
            // before the using block disposes it.
            using (document)
            {
                JsonElement root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                    return false;

                // The path is optional: when it is absent, shortPath stays empty and AppendHeader
                // falls back to the suffix or emits no header.
                TryGetString(root, "path", out string path);
                shortPath = ShortenPath(path);
                var result = new List<DiffLine>();

                // A write has no old text, so its content is diffed against an empty string.
                if (string.Equals(toolName, "write", StringComparison.OrdinalIgnoreCase))
                {
                    // A "content" value that is missing or not a string makes the whole call
                    // unformattable.
                    if (!TryGetString(root, "content", out string content))
                        return false;
                    AppendHeader(result, shortPath, null);
                    foreach (DiffLine line in TextDiff.Compute(string.Empty, content, 2))
                        result.Add(line);
                    return Finish(result, ref lines);
                }

                if (!root.TryGetProperty("edits", out JsonElement edits) || edits.ValueKind != JsonValueKind.Array)
                    return false;

                // total counts every object element of the array, while index only advances for
                // objects that carry oldText or newText.
                int index = 0, total = CountEdits(edits);
                foreach (JsonElement edit in edits.EnumerateArray())
                {
                    if (edit.ValueKind != JsonValueKind.Object)
                        continue;
                    string oldText = null, newText = null;
                    TryGetString(edit, "oldText", out oldText);
                    TryGetString(edit, "newText", out newText);
                    // An edit with neither text is skipped. If only one is present, the missing
                    // side is treated as empty, so newText alone is a pure insertion.
                    if (oldText == null && newText == null)
                        continue;
                    index++;
                    // The numbering suffix appears only with more than one object edit: with total
                    // 3 the headers read "edit 1 of 3", "edit 2 of 3" and so on.
                    AppendHeader(result, shortPath, total > 1 ? $"edit {index} of {total}" : null);
                    foreach (DiffLine line in TextDiff.Compute(oldText ?? string.Empty, newText ?? string.Empty, 2))
                        result.Add(line);
                }
                return Finish(result, ref lines);
            }
        }

        /// <summary>
        /// Header lines count neither as added nor as removed, so a result made only of headers and
        /// unchanged text reports false and leaves lines null.
        /// </summary>
        private static bool Finish(List<DiffLine> result, ref IReadOnlyList<DiffLine> lines)
        {
            if (TextDiff.CountAdded(result) + TextDiff.CountRemoved(result) == 0)
                return false;
            lines = result;
            return true;
        }

        private static int CountEdits(JsonElement edits)
        {
            var n = 0;
            foreach (JsonElement element in edits.EnumerateArray())
                if (element.ValueKind == JsonValueKind.Object)
                    n++;
            return n;
        }

        /// <summary>
        /// The header is the path, the path and suffix joined by "  ·  ", or the suffix alone when
        /// there is no path. Nothing is added when both are empty.
        /// </summary>
        private static void AppendHeader(List<DiffLine> lines, string shortPath, string suffix)
        {
            string text = shortPath;
            if (string.IsNullOrEmpty(text))
                text = suffix ?? string.Empty;
            else if (!string.IsNullOrEmpty(suffix))
                text = text + "  ·  " + suffix;
            if (text.Length > 0)
                lines.Add(new DiffLine(DiffLineKind.Header, text));
        }

        /// <summary>
        /// Keep the last two path segments — enough to recognise the file without spending width
        /// on a directory the user already knows they are editing within.
        /// </summary>
        internal static string ShortenPath(string path)
        {
            // Example: "C:\src\app\Main.cs" becomes "C:/src/app/Main.cs", splits into four parts,
            // and returns "app/Main.cs". "/Main.cs" has an empty parent and returns "Main.cs".
            if (string.IsNullOrWhiteSpace(path))
                return string.Empty;
            // Trimming trailing slashes keeps "dir/file/" from yielding an empty last segment.
            string normalised = path.Replace('\\', '/').TrimEnd('/');
            string[] parts = normalised.Split('/');
            if (parts.Length <= 1)
                return normalised;
            string name = parts[parts.Length - 1], parent = parts[parts.Length - 2];
            return parent.Length == 0 ? name : parent + "/" + name;
        }

        private static bool TryGetString(JsonElement element, string name, out string value)
        {
            value = null;
            // Non-string values, including JSON null and numbers, are treated exactly like an
            // absent property.
            if (!element.TryGetProperty(name, out JsonElement child) || child.ValueKind != JsonValueKind.String)
                return false;
            value = child.GetString();
            return value != null;
        }
    }
}
