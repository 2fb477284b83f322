using System.Text.Json;

namespace OpenTap.Ai.Models;

/// <summary>
/// Compacted representation of an agent conversation's context.
/// </summary>
/// <param name="Format">Provider-specific format identifier:
/// <c>"anthropic"</c> (Anthropic), <c>"openai-responses"</c> (OpenAI), <c>"o11y-chatml"</c>/<c>"o11y-chatml-legacy"</c> (o11y Gateway gpt/chatgpt).</param>
/// <param name="Data">Opaque payload to pass back to the provider as-is.</param>
public record CompactedContext(string Format, JsonElement Data);
