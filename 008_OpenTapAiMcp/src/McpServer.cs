/*
 * Wraps one MCP client connection as an OpenTap resource, with subclasses supplying only the
 * transport through CreateTransport. OpenAsync connects, lists tools and resources only for the
 * capabilities the server declares, and then publishes the lists, instructions and client
 * together. If any step fails, it resets that state, disposes the half-open client and rethrows.
 * CloseAsync clears the same state before disposing the client. ReadResourceAsync and InvokeAsync
 * need a live client, and InvokeAsync turns a tool result into text plus images, keeping images
 * only when the session's model accepts image input.
 */
using System.ComponentModel;
using System.Xml.Serialization;
using ModelContextProtocol.Client;
using OpenTap.Ai.Models;
using ImageContentBlock = ModelContextProtocol.Protocol.ImageContentBlock;
using McpResource = ModelContextProtocol.Protocol.Resource;
using ReadResourceResult = ModelContextProtocol.Protocol.ReadResourceResult;
using TextContentBlock = ModelContextProtocol.Protocol.TextContentBlock;
using Tool = ModelContextProtocol.Protocol.Tool;

namespace OpenTap.Ai.Mcp;

/// <summary>OpenTap resource for a single MCP server connection.</summary>
public abstract class McpServer : Resource, IEnabledResource
{
    private McpClient? client;

    /// <summary>Creates the transport used to reach the MCP server.</summary>
    protected abstract IClientTransport CreateTransport();

    /// <summary>Instructions the server provided for using it effectively. Owned by the server and surfaced to the agent in the system prompt.</summary>
    [XmlIgnore, Browsable(false)]
    public string? ServerInstructions { get; private set; }

    /// <inheritdoc/>
    public override void Open()
    {
        // Blocks the calling thread until the connect finishes, and this path cannot cancel it.
        OpenAsync(CancellationToken.None).GetAwaiter().GetResult();
    }

    /// <summary>Connect to the MCP server asynchronously.</summary>
    public virtual async Task OpenAsync(CancellationToken cancellationToken)
    {
        // Returns early when already connected, so a repeated Open keeps the existing client and
        // lists.
        if (IsConnected)
            return;
        // Declared outside the try so the catch can dispose a client that connected but failed in
        // a later step.
        McpClient? connected = null;
        try
        {
            connected = await McpClient.CreateAsync(CreateTransport(), cancellationToken: cancellationToken);
            // The list call is skipped when the server declares no tool capability, which gives an
            // empty array instead.
            var newTools = connected.ServerCapabilities.Tools is not null
                ? (await connected.ListToolsAsync(cancellationToken: cancellationToken)).Select(tool => tool.ProtocolTool).ToArray()
                : Array.Empty<Tool>();
            var newResources = connected.ServerCapabilities.Resources is not null
                ? (await connected.ListResourcesAsync(cancellationToken: cancellationToken)).Select(resource => resource.ProtocolResource).ToArray()
                : Array.Empty<McpResource>();
            // A last cancellation check before anything is published, so a cancelled open leaves
            // no partial state and the catch disposes the client.
            cancellationToken.ThrowIfCancellationRequested();
            Tools = Array.AsReadOnly(newTools);
            Resources = Array.AsReadOnly(newResources);
            ServerInstructions = connected.ServerInstructions;
            client = connected;
            base.Open();
        }
        catch
        {
            // Restores the closed state so a failed open looks the same as one that never ran.
            Tools = Array.Empty<Tool>();
            Resources = Array.Empty<McpResource>();
            ServerInstructions = null;
            client = null;
            base.Close();
            if (connected is not null)
            {
                // Dispose errors are swallowed so that the rethrow below surfaces the original
                // failure.
                try { await connected.DisposeAsync(); } catch { }
            }
            throw;
        }
    }

    /// <inheritdoc/>
    public override void Close()
    {
        CloseAsync(CancellationToken.None).GetAwaiter().GetResult();
    }

    /// <summary>Disconnect from the MCP server.</summary>
    public virtual async Task CloseAsync(CancellationToken cancellationToken)
    {
        // The client is detached before the await, so calls made while disposal runs already see
        // no client.
        var toDispose = client;
        client = null;
        Tools = Array.Empty<Tool>();
        Resources = Array.Empty<McpResource>();
        ServerInstructions = null;
        try
        {
            if (toDispose is not null)
                await toDispose.DisposeAsync();
        }
        finally
        {
            // Runs even if disposal throws, so the base resource is always marked closed.
            base.Close();
        }
    }

    /// <summary>Reads an MCP resource.</summary>
    public async Task<ReadResourceResult> ReadResourceAsync(string uri, CancellationToken ct)
    {
        // Unlike InvokeAsync, this reports a missing connection by throwing ToolException.
        if (!IsConnected || client is not { } current)
            throw new ToolException("MCP server '" + Name + "' is not connected.");

        OnActivity();
        return await current.ReadResourceAsync(uri, cancellationToken: ct);
    }

    /// <summary>Calls a tool on the MCP server and converts its result to content blocks.</summary>
    public async Task<IReadOnlyList<ContentBlock>> InvokeAsync(string toolName, ToolCallContext context, CancellationToken cancellationToken)
    {
        // Reports a missing connection as an error text result rather than an exception.
        if (!IsConnected || client is not { } current)
            return [new ContentBlock.Text("Error: MCP server '" + Name + "' is not connected.")];

        // Only JSON object input becomes named arguments; arrays, strings and other value kinds
        // send null arguments.
        Dictionary<string, object?>? arguments = context.Input.ValueKind == System.Text.Json.JsonValueKind.Object
            ? System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object?>>(context.Input)
            : null;

        OnActivity();

        var result = await current.CallToolAsync(toolName, arguments, cancellationToken: cancellationToken);
        var textParts = new List<string>();
        var images = new List<ContentBlock.Image>();

        foreach (var block in result.Content)
        {
            switch (block)
            {
                case TextContentBlock textBlock:
                    textParts.Add(textBlock.Text);
                    break;
                // Images the model cannot view fall through to the default case and become
                // placeholders such as "[image content omitted]".
                case ImageContentBlock image when ViewableImage(context, image) is { } viewable:
                    images.Add(viewable);
                    break;
                default:
                    textParts.Add("[" + block.Type + " content omitted]");
                    break;
            }
        }

        // Text blocks are joined by newlines in the order the server returned them.
        var text = string.Join("\n", textParts);

        // Only an explicit true counts as an error, and any images are dropped from an error
        // result.
        if (result.IsError == true)
            return [new ContentBlock.Text("Error: " + (string.IsNullOrWhiteSpace(text) ? "MCP tool call failed." : text))];

        // Without images the result is a single text block, with "(no content)" standing in for
        // blank text.
        if (images.Count == 0)
            return [new ContentBlock.Text(string.IsNullOrWhiteSpace(text) ? "(no content)" : text)];

        var value = new List<ContentBlock>();

        // When there are images, text comes first and is omitted entirely if it is blank.
        if (!string.IsNullOrWhiteSpace(text))
            value.Add(new ContentBlock.Text(text));

        value.AddRange(images);
        return value;
    }

    /// <summary>
    /// Returns null unless the session has a model whose input modalities include images, so a null
    /// model also yields null.
    /// </summary>
    static ContentBlock.Image? ViewableImage(ToolCallContext context, ImageContentBlock block)
    {
        if (context.IterationContext.Session.Model?.InputModalities.HasFlag(ModelModalities.Image) != true)
            return null;

        // The Data bytes are decoded as UTF-8 text and used as the base64 string, and a missing
        // MIME type becomes empty.
        ContentBlock.Image viewable = new(block.MimeType ?? "", System.Text.Encoding.UTF8.GetString(block.Data.Span));
        // Keeps the image only for a supported media type with non-empty base64 data.
        return viewable is { IsSupportedMediaType: true, Base64Data.Length: > 0} ? viewable : null;
    }

    /// <summary>Tools provided by this MCP server. Empty until the server has been connected to.</summary>
    [XmlIgnore, Browsable(false)]
    public IReadOnlyList<Tool> Tools { get; private set; } = Array.Empty<Tool>();

    /// <summary>Resources provided by this MCP server. Empty until the server has been connected to.</summary>
    [XmlIgnore, Browsable(false)]
    public IReadOnlyList<McpResource> Resources { get; private set; } = Array.Empty<McpResource>();

    /// <summary>Whether this MCP server should be attempted connected.</summary>
    [Browsable(false)]
    public bool IsEnabled { get; set; } = true;
}
