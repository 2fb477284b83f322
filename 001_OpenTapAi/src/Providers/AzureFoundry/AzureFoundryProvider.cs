/*
 * Exposes a user-configured list of deployments in one Azure AI Foundry resource and routes each
 * request by model name. Names starting with 'claude-' go to AnthropicClient under the resource's
 * /anthropic/v1 path; names starting with 'gpt-' go to the Responses endpoint and all others to
 * Chat Completions, both under /openai/v1. Both request builders copy the turn's prompt, messages,
 * compacted context, tools and limits, and send the resource key taken from the SecureString. Each
 * streamed event marks activity and is priced before it is passed on.
 */
using System.ComponentModel;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security;
using System.Xml.Serialization;
using OpenTap.Ai.Models;
using OpenTap.Ai.Providers.Anthropic;
using OpenTap.Ai.Providers.OpenAI;

namespace OpenTap.Ai.Providers.AzureFoundry;

/// <summary>
/// Models deployed in an Azure AI Foundry resource: Claude deployments through its Anthropic endpoint,
/// GPT deployments through the Responses API and the others through Chat Completions.
/// </summary>
[Display("Azure", "Models deployed in an Azure AI Foundry resource.", Order: -10000)]
public class AzureFoundryProvider : ModelProvider
{
    /// <summary>
    /// Both clients are created once with the provider and reused for every request.
    /// </summary>
    private readonly OpenAIClient openAiClient = new();
    private readonly AnthropicClient anthropicClient = new();

    [Display("Resource Name", "Name of the Azure AI Foundry resource the models are deployed in.", "Connection", Order: -10000)]
    public string ResourceName { get; set; } = string.Empty;

    [Display("API Key", "Key of the Azure AI Foundry resource.", "Authentication", Order: -10000)]
    public SecureString ApiKey { get; set; } = new SecureString();

    /// <summary>
    /// Only these names are saved; AvailableModels is derived from them on every read.
    /// </summary>
    [Display("Models", "Deployment names of the models to use. Names from the bundled catalog get its limits and modalities.", Order: -10000)]
    public List<string> Models { get; set; } = [];

    /// <summary>Deployment names that can be chosen: the bundled Foundry catalog.</summary>
    [Browsable(false), XmlIgnore]
    public IReadOnlyList<string> SelectableModelIds => DefaultModelInfo.AzureFoundry.All().Select(model => model.Id).ToList();

    /// <summary>Built from <see cref="Models"/>, so only the deployment names are saved.</summary>
    [Browsable(false), XmlIgnore]
    public override ModelDefinition[] AvailableModels
    {
        // Blank entries are skipped. A name that matches a catalog id, ignoring case, takes that
        // catalog definition; any other name gets a bare ModelDefinition with only the id.
        get
        {
            var catalog = DefaultModelInfo.AzureFoundry.All();
            return Models.Where(id => !string.IsNullOrWhiteSpace(id))
                .Select(id => catalog.FirstOrDefault(model => string.Equals(model.Id, id, StringComparison.OrdinalIgnoreCase)) ?? new ModelDefinition(id))
                .ToArray();
        }
        // Keeps only the ids, so limits or modalities on assigned definitions are not stored; on
        // read they come back from the catalog or are lost for names outside it.
        set => Models = value.Select(model => model.Id).ToList();
    }

    public AzureFoundryProvider()
    {
        Name = "Azure";
    }

    /// <summary>
    /// The resource name is trimmed and the host is rebuilt from it each time the endpoint is used.
    /// </summary>
    private string Endpoint => $"https://{ResourceName.Trim()}.services.ai.azure.com";

    internal static bool IsAnthropic(string model) => model.StartsWith("claude-", StringComparison.OrdinalIgnoreCase);

    internal OpenAIRequest CreateOpenAIRequest(ModelRequest turn)
    {
        // Only the gpt- prefix, ignoring case, selects the Responses API; every other non-Claude
        // deployment name uses Chat Completions.
        var endpointKind = turn.Model.StartsWith("gpt-", StringComparison.OrdinalIgnoreCase) ? OpenAIEndpointKind.Responses : OpenAIEndpointKind.Chat;
        var request = new OpenAIRequest
        {
            ProviderName = Name,
            BaseUrl = OpenAIClient.ResolveRequestUrl(Endpoint + "/openai/v1", endpointKind),
            EndpointKind = endpointKind,
            SystemPrompt = turn.SystemPrompt,
            Messages = turn.Messages,
            CompactedContext = turn.CompactedContext,
            Tools = turn.Tools,
            Model = turn.Model,
            MaxOutputTokens = turn.MaxOutputTokens,
            ReasoningEffort = turn.ReasoningEffort
        };
        // The key is copied out of the SecureString for each request and sent as an api-key
        // header, not as a Bearer token.
        request.Headers["api-key"] = new NetworkCredential(string.Empty, ApiKey).Password;
        return request;
    }

    /// <summary>
    /// UseAuthorizationHeader keeps its default of false, so AnthropicClient sends this key as
    /// x-api-key; an empty key sends no credential.
    /// </summary>
    internal AnthropicRequest CreateAnthropicRequest(ModelRequest turn) => new()
    {
        ProviderName = Name,
        BaseUrl = Endpoint + "/anthropic/v1",
        ApiKey = new NetworkCredential(string.Empty, ApiKey).Password,
        SystemPrompt = turn.SystemPrompt,
        Messages = turn.Messages,
        CompactedContext = turn.CompactedContext,
        Tools = turn.Tools,
        Model = turn.Model,
        MaxOutputTokens = turn.MaxOutputTokens,
        ReasoningEffort = turn.ReasoningEffort
    };

    /// <summary>
    /// Checks cancellation and a blank resource name before any request is built, so neither
    /// problem ever reaches the network.
    /// </summary>
    public override async IAsyncEnumerable<StreamEvent> StreamResponseAsync(ModelRequest request, [EnumeratorCancellation] CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(ResourceName))
            throw new InvalidOperationException("Configure the Azure AI Foundry resource name in AI Providers settings.");
        // The claude- prefix, ignoring case, decides the protocol; within the OpenAI branch,
        // CreateOpenAIRequest then picks Responses or Chat.
        var events = IsAnthropic(request.Model)
            ? anthropicClient.StreamAsync(CreateAnthropicRequest(request), ct)
            : openAiClient.StreamAsync(CreateOpenAIRequest(request), ct);
        await foreach (var streamEvent in events)
        {
            // Activity is marked for every event, not just the first, before the event is priced
            // for the requested model.
            OnActivity();
            yield return PriceUsage(request.Model, streamEvent);
        }
    }
}
