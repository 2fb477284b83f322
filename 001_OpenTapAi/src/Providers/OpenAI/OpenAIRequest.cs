using System.Collections.Generic;
using OpenTap.Ai.Models;

namespace OpenTap.Ai.Providers.OpenAI;

/// <summary>
/// HTTP request payload for an OpenAI-compatible model provider.
/// </summary>
public class OpenAIRequest
{
    /// <summary>
    /// Display name for the concrete OpenAI-compatible provider in request diagnostics.
    /// </summary>
    public string ProviderName { get; set; } = "OpenAI";

    /// <summary>
    /// Base URL for the /responses or /chat/completions endpoint.
    /// </summary>
    public string BaseUrl { get; set; } = string.Empty;

    /// <summary>
    /// Bearer token sent in the Authorization header.
    /// </summary>
    public string BearerToken { get; set; } = string.Empty;

    /// <summary>
    /// System instructions.
    /// </summary>
    public string SystemPrompt { get; set; } = string.Empty;

    /// <summary>
    /// Conversation messages.
    /// </summary>
    public IReadOnlyList<Message> Messages { get; set; } = System.Array.Empty<Message>();

    /// <summary>
    /// Tool definitions exposed to the model.
    /// </summary>
    public IReadOnlyList<ToolDefinition> Tools { get; set; } = System.Array.Empty<ToolDefinition>();

    /// <summary>
    /// Model ID.
    /// </summary>
    public string Model { get; set; } = string.Empty;

    /// <summary>
    /// Wire endpoint to use for this request.
    /// </summary>
    public OpenAIEndpointKind EndpointKind { get; set; }

    /// <summary>
    /// Maximum number of output tokens.
    /// </summary>
    public int MaxOutputTokens { get; set; }

    /// <summary>
    /// Reasoning effort for Responses API models. Empty omits reasoning options.
    /// </summary>
    public string? ReasoningEffort { get; set; }

    /// <summary>
    /// Type <c>compaction</c> item to send as opaque input before the current user turn.
    /// </summary>
    public CompactedContext? CompactedContext { get; set; }

    /// <summary>
    /// Optional sampling temperature. Null omits the field so model-family defaults apply.
    /// </summary>
    public double? Temperature { get; set; }

    /// <summary>
    /// Provider-specific HTTP headers.
    /// </summary>
    public Dictionary<string, string> Headers { get; } = new();

    /// <summary>
    /// Raw JSON-compatible body fields merged into the request. Used for provider-only parameters.
    /// </summary>
    public Dictionary<string, object?> BodyOverrides { get; } = new();
}
