/*
 * Sends requests to the OpenAI Responses endpoint and reads back its server-sent event stream.
 * CreateHttpRequest builds a POST with auth, headers and a JSON body. SendAsync sends it and hands
 * back the response once the headers arrive, so ReadServerSentEventDataAsync can then read the
 * body line by line and yield each event's data payload. The static helpers turn a tool result
 * into the function_call_output text and the image list that a later user turn carries.
 */
using System.Net.Http.Headers;
using System.Net.Http;
using System.Text.Json;
using OpenTap.Ai.Models;

namespace OpenTap.Ai.Providers.OpenAI;

/// <summary>
/// Owns the OpenAI Responses wire format; provider protocols may vary independently.
/// </summary>
public class OpenAIClientTransport
{
    // Preamble for the synthetic user turn that carries tool-returned images;
    // kept in one place so the request builder and sanitizers agree on the wire
    // format.
    public const string ToolImagePreamble = "Images returned by the preceding tool call(s):";
    // A single sharable HttpClient reduces socket exhaustion and improves connection pooling
    private static readonly HttpClient SharedHttpClient = new HttpClient();
    
    /// <summary>
    /// Either the shared static client or one passed in through the internal constructor; this
    /// class never disposes it.
    /// </summary>
    private readonly HttpClient httpClient;

    public OpenAIClientTransport()
        : this(SharedHttpClient)
    {
    }

    internal OpenAIClientTransport(HttpClient httpClient)
    {
        this.httpClient = httpClient;
    }

    public HttpRequestMessage CreateHttpRequest(OpenAIRequest request, Dictionary<string, object> body)
    {
        // The full endpoint URL is taken as given from the request; no path is appended.
        HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Post, new Uri(request.BaseUrl));
        if (!string.IsNullOrWhiteSpace(request.BearerToken))
        {
            requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", request.BearerToken);
        }

        // Asks for a streamed reply, which ReadServerSentEventDataAsync expects.
        requestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));

        foreach (KeyValuePair<string, string> header in request.Headers)
        {
            // Extra headers skip header validation, and a name already set is not replaced.
            requestMessage.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }

        foreach (KeyValuePair<string, object> bodyOverride in request.BodyOverrides)
        {
            // Overrides are written into the caller's dictionary, so they replace any same-named
            // fields the request builder set.
            body[bodyOverride.Key] = bodyOverride.Value;
        }

        string json = JsonSerializer.Serialize(body);
        requestMessage.Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
        return requestMessage;
    }

    public async Task<HttpResponseMessage> SendAsync(
        OpenAIRequest request,
        HttpRequestMessage httpRequest,
        CancellationToken ct)
    {
        // ResponseHeadersRead returns before the body is buffered, so the stream can be consumed
        // as events arrive; on success the caller owns the response and must dispose it.
        HttpResponseMessage response = await httpClient.SendAsync(
            httpRequest,
            HttpCompletionOption.ResponseHeadersRead,
            ct);

        if (!response.IsSuccessStatusCode)
        {
            // The error body is read before disposal so the exception message can include the
            // provider's error text.
            string body = await response.Content.ReadAsStringAsync(ct);
            response.Dispose();
            throw new HttpRequestException(
                $"{request.ProviderName} request failed with status {(int)response.StatusCode}: {body}",
                null,
                response.StatusCode);
        }

        return response;
    }

    public async IAsyncEnumerable<string> ReadServerSentEventDataAsync(
        HttpResponseMessage response,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        using System.IO.Stream stream = await response.Content.ReadAsStreamAsync(ct);
        using System.IO.StreamReader reader = new System.IO.StreamReader(stream);
        while (await reader.ReadLineAsync(ct) is { } line)
        {
            // Lines such as "event:", comments and blank separators are skipped; only data lines
            // carry payloads.
            if (!line.StartsWith("data:", StringComparison.Ordinal))
            {
                continue;
            }

            // Drops the five-character "data:" prefix and the space after it, e.g. "data:
            // {\"a\":1}" gives "{\"a\":1}".
            string data = line.Substring(5).Trim();
            // Empty payloads and the "[DONE]" end marker are not passed on.
            if (data.Length == 0 || data == "[DONE]")
            {
                continue;
            }

            yield return data;
        }
    }

    /// <summary>
    /// Returns 0 when the element is not an object, the property is missing, or the value is not a
    /// JSON number.
    /// </summary>
    public int ReadInt(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return 0;
        }

        if (!element.TryGetProperty(name, out JsonElement value) || value.ValueKind != JsonValueKind.Number)
        {
            return 0;
        }

        return value.GetInt32();
    }

    public static string ToolResultText(ContentBlock.ToolResult result)
    {
        // Only text blocks are joined, one per line; image blocks are handled by ToolResultImages.
        string text = string.Join("\n", result.Content.OfType<ContentBlock.Text>().Select(x => x.Value));
        // A failed tool with no text still gets a non-empty message.
        return result.IsError && string.IsNullOrWhiteSpace(text)
            ? "Tool execution failed."
            : text;
    }

    /// <summary>
    /// Text for a function_call_output item; includes a note when the result
    /// carries images, which are attached as input_image parts on the following
    /// synthetic user turn (built by <see cref="OpenAIRequest"/>).
    /// </summary>
    public static string CreateToolResultContent(ContentBlock.ToolResult result)
    {
        string text = ToolResultText(result);
        // The count uses the filtered list, so unsupported images are neither noted nor attached.
        // With two images and text "ok", the result is "ok\n[2 images attached to the user message
        // that follows.]".
        int imageCount = ToolResultImages(result).Count;
        if (imageCount > 0)
        {
            string note = $"[{imageCount} image{(imageCount == 1 ? "" : "s")} attached to the user message that follows.]";
            text = string.IsNullOrWhiteSpace(text) ? note : text + "\n" + note;
        }

        return text;
    }

    public static List<ContentBlock.Image> ToolResultImages(ContentBlock.ToolResult result)
    {
        return result.Content.OfType<ContentBlock.Image>().Where(image => image.IsSupportedMediaType).ToList();
    }
}
