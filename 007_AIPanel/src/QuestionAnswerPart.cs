using System;
using System.Collections.Generic;
using System.Text.Json;

namespace AIPanel
{
    /// <summary>
    /// The answers the user gave the agent through the <c>ask_user</c> tool, recognized in that tool's
    /// result.
    /// </summary>
    public sealed class QuestionAnswerPart : MessagePart
    {
        private QuestionAnswerPart(IReadOnlyList<Entry> entries) => Entries = entries;

        public IReadOnlyList<Entry> Entries { get; }

        /// <summary>
        /// Recognizes an answered <c>ask_user</c> result, or returns null: an errored one, another tool's, or a
        /// result that does not parse to the shape <c>ask_user</c> produces (each entry naming its
        /// <c>question</c> and <c>answer</c>).
        /// </summary>
        public static QuestionAnswerPart FromToolResult(string toolName, string output, bool isError)
        {
            // The tool name compares case-insensitively; errored results and blank output are
            // rejected before parsing.
            if (isError || !string.Equals(toolName, "ask_user", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(output))
                return null;

            try
            {
                using var document = JsonDocument.Parse(output);
                // The root must be an object whose "answers" property is an array, e.g.
                // {"answers":[{"question":"Port?","answer":"80"}]}.
                if (document.RootElement.ValueKind != JsonValueKind.Object
                    || !document.RootElement.TryGetProperty("answers", out JsonElement answers)
                    || answers.ValueKind != JsonValueKind.Array)
                    return null;

                var entries = new List<Entry>();
                foreach (JsonElement element in answers.EnumerateArray())
                {
                    // One malformed entry rejects the whole result rather than showing a partial
                    // list.
                    if (element.ValueKind != JsonValueKind.Object
                        || !element.TryGetProperty("question", out JsonElement question) || question.ValueKind != JsonValueKind.String
                        || !element.TryGetProperty("answer", out JsonElement answer) || answer.ValueKind != JsonValueKind.String)
                        return null;
                    entries.Add(new Entry(question.GetString(), answer.GetString()));
                }

                // An empty answers array yields null, so no part is ever shown without entries.
                return entries.Count == 0 ? null : new QuestionAnswerPart(entries);
            }
            catch (JsonException)
            {
                // Malformed JSON is treated as an unrecognized result instead of an error.
                return null;
            }
        }

        /// <summary>One answered question, as the user worded it and what they answered.</summary>
        public sealed record Entry(string Question, string Answer);
    }
}
