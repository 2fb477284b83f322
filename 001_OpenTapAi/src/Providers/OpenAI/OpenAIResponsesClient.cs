using System.Runtime.CompilerServices;
using System.Text.Json;
using OpenTap.Ai.Models;
using OpenTap.Ai.Sessions;

namespace OpenTap.Ai.Providers.OpenAI;

/// <summary>
/// OpenAI Responses API: streamed responses, input token counting and native compaction.
/// </summary>
public class OpenAIResponsesClient
{
    /// <summary>Format of the compacted context this client produces and replays.</summary>
    public const string CompactedFormat = "openai-responses";

    private readonly OpenAIClientTransport transport;

    public OpenAIResponsesClient() : this(new OpenAIClientTransport())
    {
    }

    internal OpenAIResponsesClient(OpenAIClientTransport transport) => this.transport = transport;

    internal static Dictionary<string, object> CreateBody(OpenAIRequest request)
    {
        var body = new Dictionary<string, object> { ["model"] = request.Model, ["input"] = CreateInput(request) };
        if (!string.IsNullOrEmpty(request.SystemPrompt)) body["instructions"] = request.SystemPrompt;
        if (request.Tools.Count > 0)
            body["tools"] = request.Tools.Select(tool => new { type = "function", name = tool.Name, description = tool.Description, parameters = tool.InputSchema }).ToList();
        if (request.MaxOutputTokens > 0) body["max_output_tokens"] = request.MaxOutputTokens;
        if (!string.IsNullOrEmpty(request.ReasoningEffort)) body["reasoning"] = new { effort = request.ReasoningEffort, summary = "auto" };
        if (request.Temperature is { } temperature) body["temperature"] = temperature;
        return body;
    }

    /// <summary>Compacted items first, then each message as input items; tool-returned images follow their outputs in a user turn.</summary>
    private static List<object> CreateInput(OpenAIRequest request)
    {
        var input = new List<object>();
        if (request.CompactedContext is { } compacted)
        {
            if (compacted.Format != CompactedFormat)
                throw new NotSupportedException($"Compacted context of format '{compacted.Format}' cannot be sent to the Responses API.");
            input.AddRange(compacted.Data.ValueKind == JsonValueKind.Array ? compacted.Data.EnumerateArray().Select(item => (object)item) : [compacted.Data]);
        }
        foreach (var message in request.Messages)
        {
            var parts = new List<object>();
            var images = new List<object>();
            var assistant = message.Role == MessageRole.Assistant;
            void Flush()
            {
                if (parts.Count > 0)
                    input.Add(assistant
                        ? new { role = "assistant", content = (object)string.Join("\n", parts.Cast<string>()) }
                        : new { role = "user", content = (object)parts.ToList() });
                parts.Clear();
            }
            foreach (var block in message.Content)
            {
                switch (block)
                {
                    case ContentBlock.Text text:
                        parts.Add(assistant ? text.Value : new { type = "input_text", text = text.Value });
                        break;
                    case ContentBlock.Image image when !assistant:
                        parts.Add(new { type = "input_image", image_url = image.ToDataUrl() });
                        break;
                    case ContentBlock.File file when !assistant:
                        parts.Add(new { type = "input_file", filename = file.FileName, file_data = file.ToDataUrl() });
                        break;
                    case ContentBlock.ToolUse use:
                        Flush();
                        input.Add(new { type = "function_call", call_id = use.Id, name = use.Name, arguments = use.ArgumentsJson });
                        break;
                    case ContentBlock.ToolResult result:
                        Flush();
                        input.Add(new { type = "function_call_output", call_id = result.ToolUseId, output = OpenAIClientTransport.CreateToolResultContent(result) });
                        images.AddRange(OpenAIClientTransport.ToolResultImages(result).Select(image => new { type = "input_image", image_url = image.ToDataUrl() }));
                        break;
                }
            }
            Flush();
            if (images.Count > 0)
                input.Add(new { role = "user", content = images.Prepend(new { type = "input_text", text = OpenAIClientTransport.ToolImagePreamble }).ToList() });
        }
        return input;
    }

    public async IAsyncEnumerable<StreamEvent> StreamAsync(OpenAIRequest request, [EnumeratorCancellation] CancellationToken ct)
    {
        var body = CreateBody(request);
        body["stream"] = true;
        using var httpRequest = transport.CreateHttpRequest(request, body);
        using var response = await transport.SendAsync(request, httpRequest, ct);
        // Argument deltas name the output item; calls are reported under their call id.
        var calls = new Dictionary<string, string>();
        await foreach (var data in transport.ReadServerSentEventDataAsync(response, ct))
        {
            using var document = JsonDocument.Parse(data);
            var root = document.RootElement;
            var item = root.TryGetProperty("item", out var value) ? value : default;
            switch (Str(root, "type"))
            {
                case "response.output_text.delta":
                    yield return new StreamEvent.TextDelta(Str(root, "delta"));
                    break;
                case "response.reasoning_summary_text.delta" or "response.reasoning_text.delta":
                    yield return new StreamEvent.ReasoningDelta(Str(root, "delta"));
                    break;
                case "response.output_item.added" when Str(item, "type") == "function_call":
                    calls[Str(item, "id")] = Str(item, "call_id");
                    yield return new StreamEvent.ToolCallStart(Str(item, "call_id"), Str(item, "name"));
                    break;
                case "response.function_call_arguments.delta" when calls.TryGetValue(Str(root, "item_id"), out var callId):
                    yield return new StreamEvent.ToolCallDelta(callId, Str(root, "delta"));
                    break;
                case "response.output_item.done" when Str(item, "type") == "function_call":
                    yield return new StreamEvent.ToolCallEnd(Str(item, "call_id"), Str(item, "name"), Str(item, "arguments"));
                    break;
                case "response.completed" or "response.incomplete":
                    var result = root.GetProperty("response");
                    if (result.TryGetProperty("usage", out var usage))
                        yield return ReadUsage(usage);
                    var incomplete = Str(result, "status") == "incomplete";
                    yield return new StreamEvent.Done(incomplete
                        ? result.TryGetProperty("incomplete_details", out var details) && Str(details, "reason") == "max_output_tokens" ? "length" : "incomplete"
                        : calls.Count > 0 ? "tool_calls" : "stop");
                    break;
                case "response.failed" or "error":
                    var error = root.TryGetProperty("response", out var failed) && failed.TryGetProperty("error", out var nested) ? nested : root;
                    throw new HttpRequestException($"{request.ProviderName} response failed: {Str(error, "message")}");
            }
        }
    }

    public async Task<TokenCountResult> CountTokensAsync(OpenAIRequest request, CancellationToken ct)
    {
        var body = CreateBody(request);
        body.Remove("max_output_tokens");
        body.Remove("temperature");
        var result = await PostAsync(request, "/input_tokens", body, ct).ConfigureAwait(false);
        return new TokenCountResult(result.GetProperty("input_tokens").GetInt32());
    }

    public async Task<CompactionResult> CompactAsync(OpenAIRequest request, CancellationToken ct)
    {
        var body = CreateBody(request);
        foreach (var key in new[] { "tools", "max_output_tokens", "temperature", "reasoning" })
            body.Remove(key);
        var result = await PostAsync(request, "/compact", body, ct).ConfigureAwait(false);
        var usage = result.TryGetProperty("usage", out var value) ? ReadUsage(value) : new StreamEvent.Usage(0, 0);
        return new CompactionResult(new CompactedContext(CompactedFormat, result.GetProperty("output")), new TokenUsageSnapshot
        {
            InputTokens = usage.InputTokens,
            OutputTokens = usage.OutputTokens,
            CacheReadTokens = usage.CacheReadTokens,
            CostUsd = usage.CostUsd,
            CostSource = usage.CostSource,
        });
    }

    /// <summary>Posts a JSON body to a sub-path of the Responses endpoint and returns the parsed answer.</summary>
    private async Task<JsonElement> PostAsync(OpenAIRequest request, string subPath, Dictionary<string, object> body, CancellationToken ct)
    {
        using var httpRequest = transport.CreateHttpRequest(request, body);
        var uri = httpRequest.RequestUri!;
        httpRequest.RequestUri = new UriBuilder(uri) { Path = uri.AbsolutePath.TrimEnd('/') + subPath }.Uri;
        using var response = await transport.SendAsync(request, httpRequest, ct).ConfigureAwait(false);
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        return document.RootElement.Clone();
    }

    /// <summary>Input tokens are reported without the cached part, which is counted as cache reads.</summary>
    private StreamEvent.Usage ReadUsage(JsonElement usage)
    {
        var cached = usage.TryGetProperty("input_tokens_details", out var details) ? transport.ReadInt(details, "cached_tokens") : 0;
        var (cost, source) = ReportedCost.Read(usage);
        return new StreamEvent.Usage(transport.ReadInt(usage, "input_tokens") - cached, transport.ReadInt(usage, "output_tokens"), cached)
        {
            CostUsd = cost,
            CostSource = source,
        };
    }

    internal static string Str(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";
}
