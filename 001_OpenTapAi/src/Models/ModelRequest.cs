/*
 * Carries what one model call needs: system prompt, messages, tools, model id and output token
 * cap, plus optional reasoning effort and compacted context.
 */
using System.Collections.Generic;

namespace OpenTap.Ai.Models;

public record ModelRequest
{
    public required string SystemPrompt { get; init; }
    public required IReadOnlyList<Message> Messages { get; init; }
    public required IReadOnlyList<ToolDefinition> Tools { get; init; }
    public required string Model { get; init; }
    public required int MaxOutputTokens { get; init; }
    public string? ReasoningEffort { get; init; }
    public CompactedContext? CompactedContext { get; init; }
}
