using System;
using System.Text;
using System.Text.Json;

namespace AIPanel
{
    /// <summary>
    /// Display-only summaries for common tool argument shapes — just enough to tell similar calls
    /// apart at a glance (e.g. `App.xaml.cs limit=100`, `dotnet build …`) in the collapsed
    /// tool-call header, without reproducing the arguments verbatim and without knowing any
    /// tool's full argument grammar. <c>path</c> summaries reuse
    /// <see cref="EditToolFormatter.ShortenPath"/>.
    /// </summary>
    public static class CommonToolSummaryFormatter
    {
        const int ShellCommandLimit = 120;

        /// <summary>
        /// Appends &hellip; after cutting, rather than a bare truncation indistinguishable from a
        /// legitimately short command.
        /// </summary>
        static string Shorten(string text, int limit) =>
            text.Length > limit ? text.Substring(0, limit - 1).TrimEnd() + "\u2026" : text;

        /// <summary>
        /// Recognises <c>read</c> and shell tool shapes. Returns false for any other tool (the
        /// caller falls through to its own generic summary logic) and never throws — every value it
        /// reads out of <paramref name="root"/> is shape-checked first.
        /// </summary>
        public static bool TryFormat(string toolName, JsonElement root, out string summary)
        {
            if (string.Equals(toolName, "read", StringComparison.OrdinalIgnoreCase))
                return TryFormatRead(root, out summary);

            if (IsShellTool(toolName))
                return TryFormatShell(root, out summary);

            summary = string.Empty;
            return false;
        }

        /// <summary>Tool names treated as a shell invocation, compared case-insensitively.</summary>
        public static bool IsShellTool(string toolName) =>
            string.Equals(toolName, "bash", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(toolName, "sh", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(toolName, "shell", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(toolName, "cmd", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(toolName, "pwsh", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(toolName, "powershell", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// One-line summary for shell tools: the <c>command</c> argument with internal whitespace
        /// collapsed (preserves chains like <c>dotnet build ... &amp;&amp; dotnet test ...</c>)
        /// and shortened for the header.
        /// </summary>
        static bool TryFormatShell(JsonElement root, out string summary)
        {
            summary = string.Empty;
            if (!TryGetString(root, "command", out var command))
                return false;

            var body = CollapseWhitespace(command);
            summary = Shorten(body, ShellCommandLimit);
            // A command made only of whitespace collapses to empty and is reported as not
            // formatted, so the caller's generic summary takes over.
            return summary.Length > 0;
        }

        /// <summary>Replaces every run of whitespace with a single space (newlines/tabs included) so multi-line scripts read as one line in the header.</summary>
        static string CollapseWhitespace(string text)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;

            var builder = new StringBuilder(text.Length);
            var pendingSpace = false;
            foreach (var c in text)
            {
                if (char.IsWhiteSpace(c))
                {
                    // Leading whitespace never yields a space, and trailing whitespace is dropped
                    // because a pending space is only written before the next non-space character.
                    pendingSpace = builder.Length > 0;
                    continue;
                }

                if (pendingSpace)
                {
                    builder.Append(' ');
                    pendingSpace = false;
                }

                builder.Append(c);
            }

            return builder.ToString();
        }

        /// <summary>
        /// <c>read</c>'s <c>path</c> argument shortened (see <see cref="EditToolFormatter.ShortenPath"/>),
        /// with any numeric <c>limit</c> appended — omitted entirely when absent or not a
        /// number, so a <c>read</c> with no explicit limit still reads as just the path.
        /// </summary>
        static bool TryFormatRead(JsonElement root, out string summary)
        {
            summary = string.Empty;
            if (!TryGetString(root, "path", out var path) || path.Length == 0)
                return false;

            var builder = new StringBuilder(EditToolFormatter.ShortenPath(path));
            if (root.TryGetProperty("limit", out var limit) && limit.ValueKind == JsonValueKind.Number)
                builder.Append(" limit=").Append(limit.GetRawText());

            summary = builder.ToString();
            return true;
        }

        /// <summary>Reads a string property, returning false when it's missing or not a string.</summary>
        static bool TryGetString(JsonElement element, string name, out string value)
        {
            value = string.Empty;
            if (!element.TryGetProperty(name, out var child) || child.ValueKind != JsonValueKind.String)
                return false;

            value = child.GetString() ?? string.Empty;
            return true;
        }
    }
}
