using System.Text.Json.Serialization;

namespace OpenTap.Ai.Models;

/// <summary>
/// Wire response for the <c>load_tools</c> meta-tool — see <see cref="LoadedToolState"/> for the semantics.
/// </summary>
public sealed record LoadToolsResponse(
    [property: JsonPropertyName("loaded")] string[] Loaded,
    [property: JsonPropertyName("evicted")] string[] Evicted,
    [property: JsonPropertyName("notFound")] ToolNameMismatch[] NotFound
);
