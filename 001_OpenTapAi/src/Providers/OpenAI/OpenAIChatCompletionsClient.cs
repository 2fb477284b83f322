/*
 * Maps a provider-neutral request onto the Chat Completions message format and turns its streamed
 * chunks into StreamEvent values. CreateMessages flattens each message: assistant turns become
 * text plus tool_calls. User turns produce one tool message per tool result, then a user message
 * with the images from those results, then a user message with the remaining text, image and file
 * parts. StreamAsync sends the body through the shared transport, reports each usage chunk, and
 * rebuilds tool calls from fragments keyed by index until a finish reason or the end of the stream
 * closes them.
 */
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using OpenTap.Ai.Models;

namespace OpenTap.Ai.Providers.OpenAI;

/// <summary>
/// OpenAI Chat Completions API, streamed.
/// </summary>
public class OpenAIChatCompletionsClient
{
    private readonly OpenAIClientTransport transport;

    public OpenAIChatCompletionsClient() : this(new OpenAIClientTransport())
    {
    }

    internal OpenAIChatCompletionsClient(OpenAIClientTransport transport) => this.transport = transport;

    /// <summary>
    /// stream_options.include_usage asks the server to add a usage chunk to the stream. Optional
    /// fields are added only when set: max_completion_tokens when positive, reasoning_effort when
    /// non-empty, and temperature when not null.
    /// </summary>
    internal static Dictionary<string, object> CreateBody(OpenAIRequest request)
    {
        var body = new Dictionary<string, object>
        {
            ["model"] = request.Model,
            ["messages"] = CreateMessages(request),
            ["stream"] = true,
            ["stream_options"] = new { include_usage = true },
        };
        if (request.Tools.Count > 0)
            body["tools"] = request.Tools.Select(tool => new { type = "function", function = new { name = tool.Name, description = tool.Description, parameters = tool.InputSchema } }).ToList();
        if (request.MaxOutputTokens > 0) body["max_completion_tokens"] = request.MaxOutputTokens;
        if (!string.IsNullOrEmpty(request.ReasoningEffort)) body["reasoning_effort"] = request.ReasoningEffort;
        if (request.Temperature is { } temperature) body["temperature"] = temperature;
        return body;
    }

    /// <summary>
    /// The system prompt, when present, is the first message, ahead of all history.
    /// </summary>
    private static List<object> CreateMessages(OpenAIRequest request)
    {
        var messages = new List<object>();
        if (!string.IsNullOrEmpty(request.SystemPrompt)) messages.Add(new { role = "system", content = request.SystemPrompt });
        foreach (var message in request.Messages)
        {
            // Text blocks are joined with newlines and tool uses become tool_calls; any other
            // block kind in an assistant turn is not sent.
            if (message.Role == MessageRole.Assistant)
            {
                var text = string.Join("\n", message.Content.OfType<ContentBlock.Text>().Select(block => block.Value));
                var calls = message.Content.OfType<ContentBlock.ToolUse>()
                    .Select(use => new { id = use.Id, type = "function", function = new { name = use.Name, arguments = use.ArgumentsJson } }).ToList();
                // With tool calls present, empty text is sent as null content; without them, the
                // text is sent even when it is empty.
                messages.Add(calls.Count == 0
                    ? new { role = "assistant", content = text }
                    : new { role = "assistant", content = text.Length == 0 ? null : text, tool_calls = (object)calls });
                continue;
            }
            var parts = new List<object>();
            var images = new List<object>();
            foreach (var block in message.Content)
            {
                switch (block)
                {
                    case ContentBlock.Text text:
                        parts.Add(new { type = "text", text = text.Value });
                        break;
                    case ContentBlock.Image image:
                        parts.Add(new { type = "image_url", image_url = new { url = image.ToDataUrl() } });
                        break;
                    case ContentBlock.File file:
                        parts.Add(new { type = "file", file = new { filename = file.FileName, file_data = file.ToDataUrl() } });
                        break;
                    // Each tool result becomes its own tool-role message, added in block order
                    // ahead of this message's user content.
                    case ContentBlock.ToolResult result:
                        messages.Add(new { role = "tool", tool_call_id = result.ToolUseId, content = OpenAIClientTransport.CreateToolResultContent(result) });
                        // Images found in tool results are collected here and sent afterwards in
                        // one user message headed by ToolImagePreamble.
                        images.AddRange(OpenAIClientTransport.ToolResultImages(result).Select(image => new { type = "image_url", image_url = new { url = image.ToDataUrl() } }));
                        break;
                }
            }
            // The images message is added before the text parts, so it directly follows the tool
            // messages it belongs to.
            if (images.Count > 0)
                messages.Add(new { role = "user", content = images.Prepend(new { type = "text", text = OpenAIClientTransport.ToolImagePreamble }).ToList() });
            if (parts.Count > 0)
                messages.Add(new { role = "user", content = parts });
        }
        return messages;
    }

    public async IAsyncEnumerable<StreamEvent> StreamAsync(OpenAIRequest request, [EnumeratorCancellation] CancellationToken ct)
    {
        using var httpRequest = transport.CreateHttpRequest(request, CreateBody(request));
        using var response = await transport.SendAsync(request, httpRequest, ct);
        // Tool calls arrive as fragments keyed by index; they end with the choice's finish reason.
        var calls = new SortedDictionary<int, (string Id, string Name, StringBuilder Arguments)>();
        // Stays null until a chunk carries a finish reason; Done then falls back to 'stop'.
        string? finishReason = null;
        await foreach (var data in transport.ReadServerSentEventDataAsync(response, ct))
        {
            using var document = JsonDocument.Parse(data);
            var root = document.RootElement;
            // An error object in any chunk ends the stream with an exception carrying its message.
            if (root.TryGetProperty("error", out var error))
                throw new HttpRequestException($"{request.ProviderName} response failed: {OpenAIResponsesClient.Str(error, "message")}");
            // The input figure excludes cached tokens, which are reported separately;
            // prompt_tokens 1000 with cached_tokens 600 reports 400 input and 600 cached.
            if (root.TryGetProperty("usage", out var usage) && usage.ValueKind == JsonValueKind.Object)
            {
                var cached = usage.TryGetProperty("prompt_tokens_details", out var details) ? transport.ReadInt(details, "cached_tokens") : 0;
                var (cost, source) = ReportedCost.Read(usage);
                yield return new StreamEvent.Usage(transport.ReadInt(usage, "prompt_tokens") - cached, transport.ReadInt(usage, "completion_tokens"), cached)
                {
                    CostUsd = cost,
                    CostSource = source,
                };
            }
            // Chunks without choices, such as a usage-only chunk, stop here once their usage has
            // been reported.
            if (!root.TryGetProperty("choices", out var choices) || choices.ValueKind != JsonValueKind.Array || choices.GetArrayLength() == 0)
                continue;
            var choice = choices[0];
            if (choice.TryGetProperty("delta", out var delta))
            {
                // A non-empty reasoning_content wins, otherwise reasoning is used; nothing is
                // yielded when both are empty.
                var reasoning = OpenAIResponsesClient.Str(delta, "reasoning_content") is { Length: > 0 } content ? content : OpenAIResponsesClient.Str(delta, "reasoning");
                if (reasoning.Length > 0)
                    yield return new StreamEvent.ReasoningDelta(reasoning);
                if (OpenAIResponsesClient.Str(delta, "content") is { Length: > 0 } text)
                    yield return new StreamEvent.TextDelta(text);
                if (delta.TryGetProperty("tool_calls", out var toolCalls) && toolCalls.ValueKind == JsonValueKind.Array)
                {
                    foreach (var call in toolCalls.EnumerateArray())
                    {
                        // A fragment without an index is treated as a new call at position
                        // calls.Count, for example 2 when two calls are open.
                        var index = call.TryGetProperty("index", out var position) ? position.GetInt32() : calls.Count;
                        var function = call.TryGetProperty("function", out var value) ? value : default;
                        // The first fragment for an index fixes the call's id and name and
                        // announces it; later fragments only add arguments.
                        if (!calls.TryGetValue(index, out var entry))
                        {
                            calls[index] = entry = (OpenAIResponsesClient.Str(call, "id"), OpenAIResponsesClient.Str(function, "name"), new StringBuilder());
                            yield return new StreamEvent.ToolCallStart(entry.Id, entry.Name);
                        }
                        if (OpenAIResponsesClient.Str(function, "arguments") is { Length: > 0 } arguments)
                        {
                            entry.Arguments.Append(arguments);
                            yield return new StreamEvent.ToolCallDelta(entry.Id, arguments);
                        }
                    }
                }
            }
            // A finish reason closes every open call in index order, since a SortedDictionary
            // enumerates by key, and clears them so the flush after the loop cannot repeat them.
            if (OpenAIResponsesClient.Str(choice, "finish_reason") is { Length: > 0 } finish)
            {
                finishReason = finish;
                foreach (var (id, name, arguments) in calls.Values)
                    yield return new StreamEvent.ToolCallEnd(id, name, arguments.ToString());
                calls.Clear();
            }
        }
        // Calls still open when the stream ends without a finish reason are reported with whatever
        // argument text has arrived.
        foreach (var (id, name, arguments) in calls.Values)
            yield return new StreamEvent.ToolCallEnd(id, name, arguments.ToString());
        // Done is always the last event, even for a stream that ended early, and 'stop' stands in
        // when no finish reason came.
        yield return new StreamEvent.Done(finishReason ?? "stop");
    }
}
