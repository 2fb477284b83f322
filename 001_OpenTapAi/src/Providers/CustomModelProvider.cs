/*
 * Streams chat turns to a user-configured endpoint that speaks either the OpenAI or the Anthropic
 * protocol. The settings are edited through OpenTap display attributes and read at call time.
 * StreamResponseAsync validates Base URL, picks a client by Client, and builds a protocol-specific
 * request from the shared ModelRequest. It then forwards each streamed event after pricing its
 * usage. CompactAsync goes to the OpenAI client only when GetCapabilities reports native
 * compaction, and otherwise falls back to the base provider.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using OpenTap;
using OpenTap.Ai.Models;
using OpenTap.Ai.Providers.Anthropic;
using OpenTap.Ai.Providers.OpenAI;

namespace OpenTap.Ai.Providers;

[Display("Custom", "Configure models and an OpenAI- or Anthropic-compatible endpoint.", Order: -10000)]
public class CustomModelProvider : ModelProvider
{
    /// <summary>
    /// Each client is created once per provider instance and reused across calls, and a call uses
    /// only the one selected by Client.
    /// </summary>
    private readonly OpenAIClient openAiClient = new();
    private readonly AnthropicClient anthropicClient = new();

    [Display("Client", "API protocol supported by the endpoint.", "Connection", Order: 0)]
    public ModelClientKind Client { get; set; }

    /// <summary>
    /// HideIfDisabled hides this setting in the editor when Client is not OpenAI, but its value is
    /// still kept and passed to CreateOpenAIRequest.
    /// </summary>
    [EnabledIf(nameof(Client), ModelClientKind.OpenAI, HideIfDisabled = true)]
    [Display("Endpoint Kind", "The OpenAI API shape exposed by Base URL.", "Connection", Order: -10000)]
    public OpenAIEndpointKind EndpointKind { get; set; }

    [Display("Base URL", "API root URL, including any version prefix. The selected API path is appended when missing.", "Connection", Order: -10000)]
    public string BaseUrl { get; set; } = string.Empty;

    [Display("Use Authorization Header", "Send Authorization: Bearer. When disabled, use api-key for OpenAI or x-api-key for Anthropic.", "Connection", Order: -10000)]
    public bool UseAuthorizationHeader { get; set; } = true;

    /// <summary>
    /// GetCapabilities ignores this flag unless Client is OpenAI and EndpointKind is Responses, so
    /// a stale true value left after switching client or endpoint kind has no effect.
    /// </summary>
    [EnabledIf(nameof(Client), ModelClientKind.OpenAI, HideIfDisabled = true)]
    [EnabledIf(nameof(EndpointKind), OpenAIEndpointKind.Responses, HideIfDisabled = true)]
    [Display("Native Compaction", "Enable only if this endpoint supports POST /responses/compact for the configured models.", "Connection", Order: -10000)]
    public bool NativeCompaction { get; set; }

    [EnabledIf(nameof(Client), ModelClientKind.Anthropic, HideIfDisabled = true)]
    [Display("Anthropic Version", "Value of the anthropic-version header.", "Connection", Order: -10000)]
    public string AnthropicVersion { get; set; } = "2023-06-01";

    /// <summary>
    /// CreateOpenAIRequest sends this only when SendTemperature is true and sends null otherwise,
    /// and the Anthropic request never carries it.
    /// </summary>
    [EnabledIf(nameof(Client), ModelClientKind.OpenAI, HideIfDisabled = true)]
    [EnabledIf(nameof(SendTemperature), true, HideIfDisabled = true)]
    [Display("Temperature", "Sampling temperature sent when Send Temperature is enabled.", "Sampling", Order: 11)]
    public double Temperature { get; set; } = 0.2;

    [EnabledIf(nameof(Client), ModelClientKind.OpenAI, HideIfDisabled = true)]
    [Display("Send Temperature", "Include the temperature parameter in OpenAI requests.", "Sampling", Order: 10)]
    public bool SendTemperature { get; set; }

    [Display("Models", "Model or deployment IDs, token limits, and supported modalities.", Order: -10000)]
    public override ModelDefinition[] AvailableModels { get; set; } = Array.Empty<ModelDefinition>();

    [Display("API Key", "Credential for the endpoint. Leave empty for endpoints that do not require authentication.", "Authentication", Order: -10000)]
    public SecureString ApiKey { get; set; } = new SecureString();

    public CustomModelProvider()
    {
        Name = "Custom";
        Rules.Add(() => Uri.TryCreate(BaseUrl, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps), "Base URL must be an absolute HTTP or HTTPS URL.", nameof(BaseUrl));
    }

    public override ModelCapabilities GetCapabilities(string model)
        => NativeCompaction && Client == ModelClientKind.OpenAI && EndpointKind == OpenAIEndpointKind.Responses
            ? ModelCapabilities.Compaction
            : ModelCapabilities.None;

    public override Task<CompactionResult> CompactAsync(ModelRequest request, CancellationToken ct)
    {
        // Cancellation is checked before the path is chosen, so a cancelled token throws even when
        // the call would be delegated to the base provider.
        ct.ThrowIfCancellationRequested();
        return GetCapabilities(request.Model).HasFlag(ModelCapabilities.Compaction)
            ? openAiClient.CompactAsync(CreateOpenAIRequest(request), ct)
            : base.CompactAsync(request, ct);
    }

    internal OpenAIRequest CreateOpenAIRequest(ModelRequest turn)
    {
        // NetworkCredential exposes the SecureString as plain text, and an empty key yields an
        // empty token.
        var token = new NetworkCredential(string.Empty, ApiKey).Password;
        var request = new OpenAIRequest
        {
            ProviderName = Name,
            BaseUrl = OpenAIClient.ResolveRequestUrl(BaseUrl, EndpointKind),
            EndpointKind = EndpointKind,
            BearerToken = UseAuthorizationHeader ? token : string.Empty,
            SystemPrompt = turn.SystemPrompt,
            Messages = turn.Messages,
            CompactedContext = turn.CompactedContext,
            Tools = turn.Tools,
            Model = turn.Model,
            MaxOutputTokens = turn.MaxOutputTokens,
            ReasoningEffort = turn.ReasoningEffort,
            Temperature = SendTemperature ? Temperature : null
        };
        // The indexer overwrites any api-key header already present on the request.
        if (!UseAuthorizationHeader) request.Headers["api-key"] = token;
        return request;
    }

    /// <summary>
    /// Unlike the OpenAI path, the URL is only trimmed and not resolved, the header choice is left
    /// to AnthropicClient through the flag, and no compacted context or temperature is passed.
    /// </summary>
    internal AnthropicRequest CreateAnthropicRequest(ModelRequest request)
        => new()
        {
            ProviderName = Name,
            BaseUrl = BaseUrl.Trim(),
            ApiKey = new NetworkCredential(string.Empty, ApiKey).Password,
            AnthropicVersion = AnthropicVersion,
            UseAuthorizationHeader = UseAuthorizationHeader,
            SystemPrompt = request.SystemPrompt,
            Messages = request.Messages,
            Tools = request.Tools,
            Model = request.Model,
            MaxOutputTokens = request.MaxOutputTokens,
            ReasoningEffort = request.ReasoningEffort
        };

    public override async IAsyncEnumerable<StreamEvent> StreamResponseAsync(ModelRequest request, [EnumeratorCancellation] CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // This repeats the constructor's rule at call time, so an invalid URL throws before any
        // request is built or sent.
        if (!Uri.TryCreate(BaseUrl, UriKind.Absolute, out var baseUri) || (baseUri.Scheme != Uri.UriSchemeHttp && baseUri.Scheme != Uri.UriSchemeHttps))
            throw new InvalidOperationException("Configure an absolute HTTP or HTTPS Base URL on the custom provider.");

        // The default arm catches values outside the two handled kinds, for example an undefined
        // enum value cast from an integer.
        var events = Client switch
        {
            ModelClientKind.OpenAI => openAiClient.StreamAsync(CreateOpenAIRequest(request), ct),
            ModelClientKind.Anthropic => anthropicClient.StreamAsync(CreateAnthropicRequest(request), ct),
            _ => throw new InvalidOperationException("Select a supported client on the custom provider.")
        };
        // Events are pulled lazily, and OnActivity runs for each one before PriceUsage prices it
        // by the requested model and yields it.
        await foreach (var streamEvent in events)
        {
            OnActivity();
            yield return PriceUsage(request.Model, streamEvent);
        }
    }
}
