/*
 * Turns a provider-neutral request into an Anthropic Messages API call and turns the streamed
 * server-sent events back into StreamEvent values. CreateBody builds the JSON body, mapping each
 * content block through CreateBlock and dropping messages left with no blocks, and
 * ResolveRequestUrl makes sure the path ends in /messages. StreamAsync sends the body through the
 * shared OpenAIClientTransport and then handles each event by its type. It keeps a per-index
 * buffer for each open tool call and holds the token counts from message_start so the later
 * message_delta usage can reuse them. Tool calls still open when the stream ends are flushed after
 * the loop.
 */
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using OpenTap.Ai.Models;
using OpenTap.Ai.Providers.OpenAI;

namespace OpenTap.Ai.Providers.Anthropic;

/// <summary>
/// Anthropic Messages API, streamed, sent through the same transport conventions as the OpenAI clients.
/// </summary>
public class AnthropicClient
{
    /// <summary>Output cap used when the model declares none; the Messages API requires one.</summary>
    internal const int DefaultMaxTokens = 8192;

    /// <summary>
    /// Shared HTTP transport that builds and sends the request and yields the data of each
    /// server-sent event; StreamAsync uses it for its helpers as well.
    /// </summary>
    private readonly OpenAIClientTransport transport;

    public AnthropicClient() : this(new OpenAIClientTransport())
    {
    }

    internal AnthropicClient(OpenAIClientTransport transport) => this.transport = transport;

    /// <summary>
    /// Splits off any query or fragment, trims trailing slashes, appends /messages only when the
    /// path does not already end in it (ignoring case), then puts the suffix back. For example, a
    /// base ending in '/v1/?x=1' becomes '/v1/messages?x=1', and one ending in '/v1/Messages' is
    /// kept as is.
    /// </summary>
    internal static string ResolveRequestUrl(string baseUrl)
    {
        var trimmed = baseUrl.Trim();
        var queryIndex = trimmed.IndexOfAny(['?', '#']);
        var suffix = queryIndex >= 0 ? trimmed[queryIndex..] : "";
        var path = (queryIndex >= 0 ? trimmed[..queryIndex] : trimmed).TrimEnd('/');
        return (path.EndsWith("/messages", StringComparison.OrdinalIgnoreCase) ? path : path + "/messages") + suffix;
    }

    /// <summary>
    /// Compacted context is rejected up front because the Messages body has no field to carry it.
    /// max_tokens falls back to DefaultMaxTokens when MaxOutputTokens is zero or negative, so 0
    /// sends 8192.
    /// </summary>
    internal static Dictionary<string, object> CreateBody(AnthropicRequest request)
    {
        if (request.CompactedContext is { } compacted)
            throw new NotSupportedException($"Compacted context of format '{compacted.Format}' cannot be sent to the Messages API.");
        // Blocks that CreateBlock maps to null are dropped by OfType, and a message whose blocks
        // all drop is left out of the list entirely.
        var body = new Dictionary<string, object>
        {
            ["model"] = request.Model,
            ["max_tokens"] = request.MaxOutputTokens > 0 ? request.MaxOutputTokens : DefaultMaxTokens,
            ["messages"] = request.Messages.Select(message => new
            {
                role = message.Role == MessageRole.User ? "user" : "assistant",
                content = message.Content.Select(CreateBlock).OfType<object>().ToList(),
            }).Where(message => message.content.Count > 0).ToList(),
            ["stream"] = true,
        };
        if (!string.IsNullOrEmpty(request.SystemPrompt)) body["system"] = request.SystemPrompt;
        if (request.Tools.Count > 0)
            body["tools"] = request.Tools.Select(tool => new { name = tool.Name, description = tool.Description, input_schema = tool.InputSchema }).ToList();
        // Any non-empty effort turns on adaptive thinking and passes the effort string unchanged
        // in output_config; without an effort, neither field is sent.
        if (!string.IsNullOrEmpty(request.ReasoningEffort))
        {
            body["thinking"] = new { type = "adaptive" };
            body["output_config"] = new { effort = request.ReasoningEffort };
        }
        return body;
    }

    /// <summary>Reasoning is not replayed: its signature does not survive in the history.</summary>
    private static object? CreateBlock(ContentBlock block) => block switch
    {
        ContentBlock.Text text => new { type = "text", text = text.Value },
        ContentBlock.Image image => new { type = "image", source = new { type = "base64", media_type = image.MediaType, data = image.Base64Data } },
        ContentBlock.File file => new { type = "document", title = file.FileName, source = new { type = "base64", media_type = file.MediaType.ToMimeType(), data = file.Base64Data } },
        ContentBlock.ToolUse use => new { type = "tool_use", id = use.Id, name = use.Name, input = JsonDocument.Parse(string.IsNullOrWhiteSpace(use.ArgumentsJson) ? "{}" : use.ArgumentsJson).RootElement },
        ContentBlock.ToolResult result => new
        {
            type = "tool_result",
            tool_use_id = result.ToolUseId,
            content = result.Content.Where(part => part is not ContentBlock.ToolResult).Select(CreateBlock).OfType<object>()
                .DefaultIfEmpty(new { type = "text", text = OpenAIClientTransport.ToolResultText(result) }).ToList(),
            is_error = result.IsError,
        },
        _ => null,
    };

    /// <summary>
    /// As an async iterator, it sends nothing until enumeration starts. It throws
    /// NotSupportedException from CreateBody for compacted context, and HttpRequestException when
    /// the stream carries an error event.
    /// </summary>
    public async IAsyncEnumerable<StreamEvent> StreamAsync(AnthropicRequest request, [EnumeratorCancellation] CancellationToken ct)
    {
        // The shared transport sends the request; the key goes as a Bearer token or as x-api-key.
        var transportRequest = new OpenAIRequest
        {
            ProviderName = request.ProviderName,
            BaseUrl = ResolveRequestUrl(request.BaseUrl),
            BearerToken = request.UseAuthorizationHeader ? request.ApiKey : string.Empty,
        };
        // When the authorization header is off, the key goes as x-api-key instead; an empty key
        // sends no credential at all.
        if (!request.UseAuthorizationHeader && !string.IsNullOrEmpty(request.ApiKey))
            transportRequest.Headers["x-api-key"] = request.ApiKey;
        // The API version header is sent on every request, whichever way the key is sent.
        transportRequest.Headers["anthropic-version"] = request.AnthropicVersion;
        using var httpRequest = transport.CreateHttpRequest(transportRequest, CreateBody(request));
        using var response = await transport.SendAsync(transportRequest, httpRequest, ct);

        // Open tool_use blocks keyed by the event's content-block index, each with a buffer that
        // collects its argument JSON fragments.
        var tools = new Dictionary<int, (string Id, string Name, StringBuilder Input)>();
        // Input and cache counts from message_start are kept because the final usage in
        // message_delta is reported with them.
        int input = 0, cacheRead = 0, cacheCreation = 0;
        var stopReason = "end_turn";
        await foreach (var data in transport.ReadServerSentEventDataAsync(response, ct))
        {
            using var document = JsonDocument.Parse(data);
            var root = document.RootElement;
            // Read for every event, but only the content-block events use it.
            var index = transport.ReadInt(root, "index");
            switch (OpenAIResponsesClient.Str(root, "type"))
            {
                case "message_start":
                    // First usage report, with the counts known at message start before any output
                    // is produced.
                    var usage = root.GetProperty("message").GetProperty("usage");
                    input = transport.ReadInt(usage, "input_tokens");
                    cacheRead = transport.ReadInt(usage, "cache_read_input_tokens");
                    cacheCreation = transport.ReadInt(usage, "cache_creation_input_tokens");
                    yield return new StreamEvent.Usage(input, transport.ReadInt(usage, "output_tokens"), cacheRead, cacheCreation);
                    break;
                // Only tool_use blocks are tracked; text and thinking reach the caller through
                // their deltas alone.
                case "content_block_start" when OpenAIResponsesClient.Str(root.GetProperty("content_block"), "type") == "tool_use":
                    var block = root.GetProperty("content_block");
                    tools[index] = (OpenAIResponsesClient.Str(block, "id"), OpenAIResponsesClient.Str(block, "name"), new StringBuilder());
                    yield return new StreamEvent.ToolCallStart(tools[index].Id, tools[index].Name);
                    break;
                case "content_block_delta":
                    var delta = root.GetProperty("delta");
                    switch (OpenAIResponsesClient.Str(delta, "type"))
                    {
                        case "text_delta":
                            yield return new StreamEvent.TextDelta(OpenAIResponsesClient.Str(delta, "text"));
                            break;
                        case "thinking_delta":
                            yield return new StreamEvent.ReasoningDelta(OpenAIResponsesClient.Str(delta, "thinking"));
                            break;
                        // Argument fragments for an index with no open tool_use block match no
                        // case and are ignored.
                        case "input_json_delta" when tools.TryGetValue(index, out var tool):
                            tool.Input.Append(OpenAIResponsesClient.Str(delta, "partial_json"));
                            yield return new StreamEvent.ToolCallDelta(tool.Id, OpenAIResponsesClient.Str(delta, "partial_json"));
                            break;
                    }
                    break;
                // Matches only the stop of a tracked tool block; Remove also takes it out, so the
                // flush after the loop does not report it twice.
                case "content_block_stop" when tools.Remove(index, out var done):
                    // A tool without arguments streams no JSON at all.
                    yield return new StreamEvent.ToolCallEnd(done.Id, done.Name, done.Input.Length == 0 ? "{}" : done.Input.ToString());
                    break;
                case "message_delta":
                    // Keeps the last non-empty stop_reason; end_turn stands when none arrives.
                    if (root.TryGetProperty("delta", out var messageDelta) && OpenAIResponsesClient.Str(messageDelta, "stop_reason") is { Length: > 0 } reason)
                        stopReason = reason;
                    // Final usage: the input count falls back to the message_start value when this
                    // one is not positive, so a final 0 with a start value of 1200 reports 1200.
                    // The cache counts always come from message_start.
                    if (root.TryGetProperty("usage", out var final))
                    {
                        // Cost and its source come from whatever cost the usage object reports.
                        var (cost, source) = ReportedCost.Read(final);
                        yield return new StreamEvent.Usage(
                            transport.ReadInt(final, "input_tokens") is > 0 and var finalInput ? finalInput : input,
                            transport.ReadInt(final, "output_tokens"), cacheRead, cacheCreation)
                        {
                            CostUsd = cost,
                            CostSource = source,
                        };
                    }
                    break;
                // Done is yielded only here, so a stream cut before message_stop ends without a
                // Done event.
                case "message_stop":
                    yield return new StreamEvent.Done(stopReason);
                    break;
                // An error event ends the enumeration with an exception carrying the reported
                // message.
                case "error":
                    throw new HttpRequestException($"{request.ProviderName} response failed: {OpenAIResponsesClient.Str(root.GetProperty("error"), "message")}");
            }
        }
        // A stream cut inside a tool call still reports it, so the incomplete arguments are seen.
        foreach (var (id, name, arguments) in tools.Values)
            yield return new StreamEvent.ToolCallEnd(id, name, arguments.ToString());
    }
}
