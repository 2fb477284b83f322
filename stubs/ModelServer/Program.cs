// Stand-in for the hosted model APIs the providers call: OpenAI Responses and Chat Completions, Anthropic Messages.
// Usage: dotnet ModelServer.dll --urls http://127.0.0.1:5005 [--max-request-bytes N] [--delay-ms N]
// Replies are computed from the request: the last user text is echoed; a line "call <tool> <json>" naming an
// offered tool becomes a tool call; trailing tool results are quoted; tokens are counted as characters / 4.
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

var app = WebApplication.CreateBuilder(args).Build();
var maxBytes = app.Configuration.GetValue("max-request-bytes", long.MaxValue);
var delayMs = app.Configuration.GetValue("delay-ms", 0);

foreach (var group in new[] { app.MapGroup(""), app.MapGroup("/v1") })
{
    group.MapPost("/responses", ctx => Handle(ctx, "responses"));
    group.MapPost("/responses/input_tokens", ctx => Handle(ctx, "input_tokens"));
    group.MapPost("/responses/compact", ctx => Handle(ctx, "compact"));
    group.MapPost("/chat/completions", ctx => Handle(ctx, "chat"));
    group.MapPost("/messages", ctx => Handle(ctx, "messages"));
}
app.Run();

async Task Handle(HttpContext ctx, string wire)
{
    using var buffer = new MemoryStream();
    await ctx.Request.Body.CopyToAsync(buffer, ctx.RequestAborted);
    // Requests are rejected by body size in bytes, set by max-request-bytes, not by token count as
    // the real services do.
    if (buffer.Length > maxBytes)
    {
        // One body that reads as both wires' error shape: OpenAI's error.code and Anthropic's type/error.message.
        ctx.Response.StatusCode = 400;
        await ctx.Response.WriteAsJsonAsync(new { type = "error", error = new { type = "invalid_request_error", code = "context_length_exceeded",
            message = $"prompt is too long: context_length_exceeded ({buffer.Length} bytes > {maxBytes} maximum)" } });
        return;
    }
    var root = JsonDocument.Parse(buffer.ToArray()).RootElement;
    // Counts the whole JSON body, tool definitions and syntax included, rounded up. For example,
    // 1001 bytes give 251 tokens.
    var inputTokens = (int)((buffer.Length + 3) / 4);
    // Any model name is accepted and echoed back. The real APIs reject names they do not serve.
    var model = Str(root, "model");
    var (entries, tools, maxOut) = Parse(wire, root);
    if (wire == "input_tokens")
    {
        await ctx.Response.WriteAsJsonAsync(new { @object = "response.input_tokens", input_tokens = inputTokens });
        return;
    }
    if (wire == "compact")
    {
        // Unlike OpenAI's opaque encrypted compaction, the encrypted_content here is plain Base64
        // of the joined entry texts.
        var summary = Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Join("\n", entries.Select(e => e.Text))));
        var outTokens = (summary.Length + 3) / 4;
        await ctx.Response.WriteAsJsonAsync(new { id = NewId("cmp_"), @object = "response.compaction", model,
            output = new[] { new { type = "compaction", id = NewId("cmp_"), encrypted_content = summary } },
            usage = new { input_tokens = inputTokens, output_tokens = outTokens, total_tokens = inputTokens + outTokens } });
        return;
    }
    var reply = Compute(entries, tools, maxOut, inputTokens);
    ctx.Response.ContentType = "text/event-stream";
    // Every reply is streamed as server-sent events whatever the request's stream flag says. The
    // real APIs return one JSON body when streaming is not asked for.
    var events = wire switch { "responses" => ResponsesEvents(reply, model), "chat" => ChatEvents(reply, model), _ => MessagesEvents(reply, model) };
    foreach (var (name, data) in events)
    {
        if (delayMs > 0) await Task.Delay(delayMs, ctx.RequestAborted);
        var line = (name is null ? "" : $"event: {name}\n") + "data: " + (data as string ?? JsonSerializer.Serialize(data)) + "\n\n";
        await ctx.Response.WriteAsync(line, ctx.RequestAborted);
        await ctx.Response.Body.FlushAsync(ctx.RequestAborted);
    }
}

// The user texts and tool results of a request, in order, the tool names it offers and its output token cap.
static (List<(bool Tool, string Text)>, HashSet<string>, int) Parse(string wire, JsonElement root)
{
    var entries = new List<(bool Tool, string Text)>();
    var tools = new HashSet<string>();
    foreach (var tool in Items(root, "tools"))
        tools.Add(tool.TryGetProperty("function", out var function) ? Str(function, "name") : Str(tool, "name"));
    if (wire == "chat")
    {
        foreach (var message in Items(root, "messages"))
            if (Str(message, "role") is "user" or "tool" && message.TryGetProperty("content", out var content))
                entries.Add((Str(message, "role") == "tool", Text(content)));
        return (entries, tools, Int(root, "max_completion_tokens") is > 0 and var max ? max : Int(root, "max_tokens"));
    }
    if (wire == "messages")
    {
        foreach (var message in Items(root, "messages").Where(m => Str(m, "role") == "user"))
        {
            var content = message.GetProperty("content");
            if (content.ValueKind == JsonValueKind.String) { entries.Add((false, content.GetString()!)); continue; }
            foreach (var block in content.EnumerateArray().Where(b => Str(b, "type") == "tool_result"))
                entries.Add((true, block.TryGetProperty("content", out var result) ? Text(result) : ""));
            var texts = content.EnumerateArray().Where(b => Str(b, "type") == "text").Select(b => Str(b, "text")).ToList();
            if (texts.Count > 0) entries.Add((false, string.Join("\n", texts)));
        }
        return (entries, tools, Int(root, "max_tokens"));
    }
    if (root.TryGetProperty("input", out var input) && input.ValueKind == JsonValueKind.String)
        entries.Add((false, input.GetString()!));
    foreach (var item in Items(root, "input"))
    {
        if (Str(item, "role") == "user" && item.TryGetProperty("content", out var content)) entries.Add((false, Text(content)));
        else if (Str(item, "type") == "function_call_output" && item.TryGetProperty("output", out var output)) entries.Add((true, Text(output)));
    }
    return (entries, tools, Int(root, "max_output_tokens"));
}

// Trailing tool results are quoted; otherwise "call <tool> <json>" lines naming offered tools become calls, or
// the last user text is echoed. A positive cap cuts the output at cap * 4 characters and marks it truncated.
static Reply Compute(List<(bool Tool, string Text)> entries, HashSet<string> tools, int maxOut, int inputTokens)
{
    var results = entries.AsEnumerable().Reverse().TakeWhile(e => e.Tool).Reverse().Select(e => e.Text).ToList();
    var last = entries.LastOrDefault(e => !e.Tool).Text ?? "";
    var calls = results.Count > 0 ? new List<Call>() : last.Split('\n')
        .Select(line => Regex.Match(line.Trim(), @"^call\s+(\S+)\s+(.+)$"))
        .Where(m => m.Success && tools.Contains(m.Groups[1].Value))
        .Select(m => new Call(NewId("call_"), m.Groups[1].Value, m.Groups[2].Value)).ToList();
    var text = results.Count > 0 ? "The tool returned: \"" + string.Join("\n", results) + "\""
        : calls.Count > 0 ? "" : last;
    var budget = maxOut > 0 ? maxOut * 4 : int.MaxValue;
    var truncated = text.Length > budget;
    if (truncated) text = text[..budget];
    for (var i = 0; i < calls.Count; budget -= calls[i++].Args.Length)
    {
        if (calls[i].Args.Length <= budget) continue;
        calls[i] = calls[i] with { Args = calls[i].Args[..budget] };
        calls.RemoveRange(i + 1, calls.Count - i - 1);
        truncated = true;
        break;
    }
    var outputTokens = Math.Max(1, (text.Length + calls.Sum(c => c.Args.Length) + 3) / 4);
    return new Reply(text, calls, truncated, inputTokens, outputTokens);
}

static IEnumerable<(string?, object)> ResponsesEvents(Reply r, string model)
{
    var id = NewId("resp_");
    yield return ("response.created", new { type = "response.created", response = new { id, @object = "response", status = "in_progress", model, output = Array.Empty<object>() } });
    var output = new List<object>();
    if (r.Text.Length > 0)
    {
        var itemId = NewId("msg_");
        yield return ("response.output_item.added", new { type = "response.output_item.added", output_index = 0,
            item = new { type = "message", id = itemId, role = "assistant", status = "in_progress", content = Array.Empty<object>() } });
        foreach (var piece in Pieces(r.Text))
            yield return ("response.output_text.delta", new { type = "response.output_text.delta", item_id = itemId, output_index = 0, content_index = 0, delta = piece });
        var item = new { type = "message", id = itemId, role = "assistant", status = "completed", content = new[] { new { type = "output_text", text = r.Text } } };
        output.Add(item);
        yield return ("response.output_item.done", new { type = "response.output_item.done", output_index = 0, item });
    }
    foreach (var call in r.Calls)
    {
        var itemId = NewId("fc_");
        var index = output.Count;
        yield return ("response.output_item.added", new { type = "response.output_item.added", output_index = index,
            item = new { type = "function_call", id = itemId, call_id = call.Id, name = call.Name, arguments = "", status = "in_progress" } });
        foreach (var piece in call.Args.Chunk(16).Select(c => new string(c)))
            yield return ("response.function_call_arguments.delta", new { type = "response.function_call_arguments.delta", item_id = itemId, output_index = index, delta = piece });
        yield return ("response.function_call_arguments.done", new { type = "response.function_call_arguments.done", item_id = itemId, output_index = index, arguments = call.Args });
        var item = new { type = "function_call", id = itemId, call_id = call.Id, name = call.Name, arguments = call.Args, status = "completed" };
        output.Add(item);
        yield return ("response.output_item.done", new { type = "response.output_item.done", output_index = index, item });
    }
    var status = r.Truncated ? "incomplete" : "completed";
    yield return ("response." + status, new { type = "response." + status, response = new { id, @object = "response", status, model, output,
        incomplete_details = r.Truncated ? new { reason = "max_output_tokens" } : null,
        usage = new { input_tokens = r.InputTokens, output_tokens = r.OutputTokens, total_tokens = r.InputTokens + r.OutputTokens } } });
}

static IEnumerable<(string?, object)> ChatEvents(Reply r, string model)
{
    var id = NewId("chatcmpl-");
    object Chunk(object delta, string? finish) => new { id, @object = "chat.completion.chunk", model, choices = new[] { new { index = 0, delta, finish_reason = finish } } };
    yield return (null, Chunk(new { role = "assistant", content = "" }, null));
    foreach (var piece in Pieces(r.Text)) yield return (null, Chunk(new { content = piece }, null));
    for (var i = 0; i < r.Calls.Count; i++)
    {
        yield return (null, Chunk(new { tool_calls = new[] { new { index = i, id = r.Calls[i].Id, type = "function", function = new { name = r.Calls[i].Name, arguments = "" } } } }, null));
        foreach (var piece in r.Calls[i].Args.Chunk(16).Select(c => new string(c)))
            yield return (null, Chunk(new { tool_calls = new[] { new { index = i, function = new { arguments = piece } } } }, null));
    }
    yield return (null, Chunk(new { }, r.Truncated ? "length" : r.Calls.Count > 0 ? "tool_calls" : "stop"));
    // This usage chunk is always sent. OpenAI sends it only when stream_options.include_usage is
    // set.
    yield return (null, new { id, @object = "chat.completion.chunk", model, choices = Array.Empty<object>(),
        usage = new { prompt_tokens = r.InputTokens, completion_tokens = r.OutputTokens, total_tokens = r.InputTokens + r.OutputTokens } });
    yield return (null, "[DONE]");
}

static IEnumerable<(string?, object)> MessagesEvents(Reply r, string model)
{
    yield return ("message_start", new { type = "message_start", message = new { id = NewId("msg_"), type = "message", role = "assistant", model,
        content = Array.Empty<object>(), stop_reason = (string?)null, usage = new { input_tokens = r.InputTokens, output_tokens = 0 } } });
    var index = 0;
    if (r.Text.Length > 0)
    {
        yield return ("content_block_start", new { type = "content_block_start", index, content_block = new { type = "text", text = "" } });
        foreach (var piece in Pieces(r.Text))
            yield return ("content_block_delta", new { type = "content_block_delta", index, delta = new { type = "text_delta", text = piece } });
        yield return ("content_block_stop", new { type = "content_block_stop", index = index++ });
    }
    foreach (var call in r.Calls)
    {
        yield return ("content_block_start", new { type = "content_block_start", index, content_block = new { type = "tool_use", id = call.Id, name = call.Name, input = new { } } });
        foreach (var piece in call.Args.Chunk(16).Select(c => new string(c)))
            yield return ("content_block_delta", new { type = "content_block_delta", index, delta = new { type = "input_json_delta", partial_json = piece } });
        yield return ("content_block_stop", new { type = "content_block_stop", index = index++ });
    }
    yield return ("message_delta", new { type = "message_delta", delta = new { stop_reason = r.Truncated ? "max_tokens" : r.Calls.Count > 0 ? "tool_use" : "end_turn" },
        usage = new { output_tokens = r.OutputTokens } });
    yield return ("message_stop", new { type = "message_stop" });
}

// Deltas are whitespace-separated words with their trailing spaces, not model tokens.
static IEnumerable<string> Pieces(string text) => Regex.Split(text, @"(?<=\s)(?=\S)").Where(p => p.Length > 0);
static string NewId(string prefix) => prefix + Guid.NewGuid().ToString("N")[..16];
static IEnumerable<JsonElement> Items(JsonElement e, string name)
    => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray() : [];
static string Str(JsonElement e, string name)
    => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
static int Int(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : 0;
// Content as a string, or the texts of an array of parts joined by newlines.
static string Text(JsonElement e) => e.ValueKind switch
{
    JsonValueKind.String => e.GetString()!,
    JsonValueKind.Array => string.Join("\n", e.EnumerateArray().Select(p => p.ValueKind == JsonValueKind.String ? p.GetString() : Str(p, "text")).Where(t => !string.IsNullOrEmpty(t))),
    _ => Str(e, "text"),
};

record Call(string Id, string Name, string Args);
record Reply(string Text, List<Call> Calls, bool Truncated, int InputTokens, int OutputTokens);
