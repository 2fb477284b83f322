using OpenTap.Ai.Models;

namespace OpenTap.Ai.Providers.Anthropic;

/// <summary>
/// HTTP request payload for an Anthropic Messages-compatible model provider.
/// </summary>
public class AnthropicRequest
{
    /// <summary>Display name of the provider in request diagnostics.</summary>
    public string ProviderName { get; set; } = "Anthropic";

    /// <summary>API root including any version prefix; <c>/messages</c> is appended when missing.</summary>
    public string BaseUrl { get; set; } = string.Empty;

    /// <summary>Credential, sent as <c>x-api-key</c> or as a Bearer token; empty sends none.</summary>
    public string ApiKey { get; set; } = string.Empty;

    public bool UseAuthorizationHeader { get; set; }
    public string AnthropicVersion { get; set; } = "2023-06-01";
    public string SystemPrompt { get; set; } = string.Empty;
    public IReadOnlyList<Message> Messages { get; set; } = Array.Empty<Message>();
    public IReadOnlyList<ToolDefinition> Tools { get; set; } = Array.Empty<ToolDefinition>();
    public string Model { get; set; } = string.Empty;
    public int MaxOutputTokens { get; set; }
    public string? ReasoningEffort { get; set; }
    public CompactedContext? CompactedContext { get; set; }
}
