/*
 * Sends OpenAI requests to either a Responses client or a Chat Completions client, chosen by the
 * request's endpoint kind, and builds endpoint URLs. Token counting and compaction go only to the
 * Responses client and throw NotSupportedException for any other kind. Streaming picks one client
 * and relays its events. An error from the stream is held and rethrown once events already
 * received have been yielded.
 */
using OpenTap.Ai.Models;
using System.Text.Json;

namespace OpenTap.Ai.Providers.OpenAI;

/// <summary>
/// Routes requests to the Responses or Chat Completions client depending on the endpoint kind.
/// </summary>
public class OpenAIClient
{
    private readonly OpenAIResponsesClient responsesClient;

    /// <summary>
    /// Creates a default Responses client; the internal constructor accepts one supplied by the
    /// caller, while the chat client always comes from the field initializer.
    /// </summary>
    public OpenAIClient() : this(new OpenAIResponsesClient())
    { }

    private readonly OpenAIChatCompletionsClient chatCompletionsClient = new OpenAIChatCompletionsClient();

    internal OpenAIClient(OpenAIResponsesClient responsesClient)
    {
        this.responsesClient = responsesClient;
    }

    /// <summary>
    /// Counts input tokens via the Responses API.
    /// </summary>
    public Task<TokenCountResult> CountTokensAsync(OpenAIRequest request, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        if (request.EndpointKind != OpenAIEndpointKind.Responses)
            throw new NotSupportedException("Token counting requires the Responses API.");

        return responsesClient.CountTokensAsync(request, ct);
    }

    public static string ResolveRequestUrl(string baseUrl, OpenAIEndpointKind endpointKind)
    {
        var trimmed = baseUrl.Trim();
        var path = endpointKind == OpenAIEndpointKind.Responses ? "/responses" : "/chat/completions";

        var queryOrFragIndex = trimmed.IndexOfAny(['?', '#']);
        var suffix = queryOrFragIndex >= 0 ? trimmed[queryOrFragIndex..] : "";
        var baseWithoutQuery = (queryOrFragIndex >= 0 ? trimmed[..queryOrFragIndex] : trimmed).TrimEnd('/');

        // A base already ending in the path, in any case, is left unchanged, so the path is not
        // appended twice.
        var baseWithPath = baseWithoutQuery.EndsWith(path, StringComparison.OrdinalIgnoreCase)
            ? baseWithoutQuery
            : baseWithoutQuery + path;

        return baseWithPath + suffix;
    }

    /// <summary>
    /// Compacted context for continuing a conversation
    /// </summary>
    public Task<CompactionResult> CompactAsync(OpenAIRequest request, CancellationToken ct)
    {
        if (request.EndpointKind != OpenAIEndpointKind.Responses)
            throw new NotSupportedException("Native compaction requires the Responses API.");
        return responsesClient.CompactAsync(request, ct);
    }

    public async IAsyncEnumerable<StreamEvent> StreamAsync(OpenAIRequest request, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        // Compacted context can only be sent through the Responses API.
        if (request.CompactedContext != null && request.EndpointKind != OpenAIEndpointKind.Responses)
            throw new NotSupportedException("Compacted context requires the Responses API.");

        var enumerable = request.EndpointKind == OpenAIEndpointKind.Responses
            ? responsesClient.StreamAsync(request, ct)
            : chatCompletionsClient.StreamAsync(request, ct);

        await using var enumerator = enumerable.GetAsyncEnumerator();
        Exception? error = null;

        while (true)
        {
            bool hasNext;

            // C# forbids yield return inside a try with a catch, so the exception is captured here
            // and the loop exits.
            try
            {
                hasNext = await enumerator.MoveNextAsync();
            }
            catch (Exception ex)
            {
                error = ex;
                hasNext = false;
            }

            if (!hasNext)
                break;

            yield return enumerator.Current;
        }

        // Rethrows the captured error with its original stack trace.
        if (error != null)
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
    }
}
