/*
 * Exposes OpenAI as a model provider that is set up with an API key. Each ModelRequest becomes an
 * OpenAIRequest for the fixed Responses URL with the key as bearer token. Streaming, token
 * counting and compaction are passed on to OpenAIClient, and OnActivity is called after each event
 * or result. Models not listed in AvailableModels report no capabilities.
 */
using OpenTap.Ai.Models;
using System.ComponentModel;
using System.Net;
using System.Security;
using System.Xml.Serialization;

namespace OpenTap.Ai.Providers.OpenAI;

[Display("OpenAI", "OpenAI models using an API key.", Order: -10000)]
public class OpenAIModelProvider : ModelProvider
{
    [Display("API Key", Group: "Authentication", Description: "OpenAI API key.", Order: -10000)]
    public SecureString ApiKey { get; set; } = new SecureString();

    /// <summary>
    /// Hidden from the settings UI and left out of XML serialization, so the list always starts as
    /// the built-in defaults.
    /// </summary>
    [Browsable(false), XmlIgnore]
    public override ModelDefinition[] AvailableModels { get; set; } = DefaultModelInfo.OpenAI.All();

    private readonly OpenAIClient client;

    public OpenAIModelProvider()
        : this(new OpenAIClient())
    {
    }

    internal OpenAIModelProvider(OpenAIClient client)
    {
        this.client = client;
        Name = "OpenAI";
    }

    internal OpenAIRequest CreateOpenAIRequest(ModelRequest turn)
    {
        // NetworkCredential is used to turn the SecureString into a plain string for the
        // Authorization header.
        string apiKeyValue = new NetworkCredential(string.Empty, ApiKey).Password;
        if (string.IsNullOrWhiteSpace(apiKeyValue))
        {
            // Thrown before any network call, so a missing key fails all three operations in the
            // same way.
            throw new InvalidOperationException("API key is not configured. Configure the API Key in AI Providers settings.");
        }

        return new OpenAIRequest
        {
            ProviderName = Name,
            BaseUrl = "https://api.openai.com/v1/responses",
            EndpointKind = OpenAIEndpointKind.Responses,
            BearerToken = apiKeyValue,
            SystemPrompt = turn.SystemPrompt,
            Messages = turn.Messages,
            CompactedContext = turn.CompactedContext,
            Tools = turn.Tools,
            Model = turn.Model,
            MaxOutputTokens = turn.MaxOutputTokens,
            ReasoningEffort = turn.ReasoningEffort
        };
    }

    public override async IAsyncEnumerable<StreamEvent> StreamResponseAsync(
        ModelRequest request,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        // Checks for cancellation before the key is read or a request is built.
        ct.ThrowIfCancellationRequested();

        // await using disposes the inner enumerator even if the consumer stops early or throws.
        await using IAsyncEnumerator<StreamEvent> enumerator = client
            .StreamAsync(CreateOpenAIRequest(request), ct)
            .GetAsyncEnumerator();

        while (await enumerator.MoveNextAsync())
        {
            StreamEvent streamEvent = enumerator.Current;
            OnActivity();
            // Each event is passed through PriceUsage with the requested model id before it is
            // yielded.
            yield return PriceUsage(request.Model, streamEvent);
        }
    }

    public override ModelCapabilities GetCapabilities(string model)
    {
        // Only model ids in AvailableModels, compared exactly, get capabilities; any other id gets
        // None.
        if (!AvailableModels.Any(definition => definition.Id == model))
            return ModelCapabilities.None;

        return ModelCapabilities.Compaction | ModelCapabilities.TokenCounting;
    }

    public override async Task<TokenCountResult> CountTokensAsync(ModelRequest request, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // The request is built first, so a missing API key throws InvalidOperationException before
        // the capability check can throw NotSupportedException.
        OpenAIRequest openAiRequest = CreateOpenAIRequest(request);
        if (!GetCapabilities(request.Model).HasFlag(ModelCapabilities.TokenCounting))
            throw new NotSupportedException("The selected OpenAI model does not support token counting.");

        TokenCountResult result = await client.CountTokensAsync(openAiRequest, ct).ConfigureAwait(false);
        OnActivity();
        return result;
    }

    public override async Task<CompactionResult> CompactAsync(ModelRequest request, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        // Unlike CountTokensAsync, this does not check GetCapabilities before calling the client.
        CompactionResult result = await client.CompactAsync(CreateOpenAIRequest(request), ct).ConfigureAwait(false);
        OnActivity();
        return result;
    }
}
