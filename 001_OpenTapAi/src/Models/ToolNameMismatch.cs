using System.Text.Json.Serialization;

namespace OpenTap.Ai.Models;

/// <summary>
/// Closest instrument-tool names for one <c>load_tools</c> miss.
/// </summary>
public sealed record ToolNameMismatch(
    [property: JsonPropertyName("requested")] string Requested,
    [property: JsonPropertyName("suggestions"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string[]? Suggestions = null
);
