using System.Runtime.CompilerServices;
using OpenTap.Ai.Models;

namespace OpenTap.Ai.Mcp;

/// <summary>Exposes every tool on every configured MCP server.</summary>
[Display("mcp", "Exposes tools from configured MCP servers.")]
[ContextFree]
public class McpToolProvider : IToolProvider, ISkillProvider, IResourceProvider, IDisposable
{
    /// <summary>
    /// Holds the connection state for every server and is disposed together with this provider.
    /// </summary>
    private readonly McpConnectionManager connections = new();

    /// <summary>The URI scheme recognized by this provider.</summary>
    public virtual string Scheme => "mcp";

    /// <inheritdoc />
    public bool RequiresApproval(Uri uri, ToolCallContext context)
    {
        _ = uri;
        _ = context;
        // Every MCP tool call needs approval, whatever the URI or context.
        return true;
    }

    /// <inheritdoc />
    public virtual ToolPermissionRequest GetApprovalRequest(Uri uri, ToolCallContext context)
    {
        _ = context;
        var serverName = Uri.UnescapeDataString(uri.AbsolutePath.TrimStart('/').Split('/')[0]);
        return McpPermission.For(serverName, ToolPermissionLevel.Read);
    }

    /// <summary>Maximum time allowed to wait for an MCP server to connect and answer discovery requests.</summary>
    internal TimeSpan DiscoveryTimeout
    {
        get => connections.OpenTimeout;
        set => connections.OpenTimeout = value;
    }

    /// <inheritdoc />
    public virtual IReadOnlyList<SkillInfo> GetSkills(IterationContext context)
        => [.. ComponentSettings<McpServers>.Current
            .Where(server => IsDiscoverable(server, context.IsMcpRequest))
            .Select(server => { connections.StartOpening(server); return GetSkill(server).Info; })];

    private static string ResourceLocation(McpServer server, string uri)
        => $"mcp:///{Uri.EscapeDataString(server.Name)}/resources/{Uri.EscapeDataString(uri)}";

    /// <inheritdoc />
    public virtual Task<IReadOnlyList<ResourceInfo>> ListResourcesAsync(IterationContext context, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Lists each server's Resources as they are currently known and starts no connection.
        return Task.FromResult<IReadOnlyList<ResourceInfo>>([.. ComponentSettings<McpServers>.Current
            .Where(server => IsDiscoverable(server, context.IsMcpRequest))
            .SelectMany(server => server.Resources.Select(resource =>
                new ResourceInfo(ResourceLocation(server, resource.Uri), resource.Name, resource.Description, resource.MimeType, resource.Title)))]);
    }

    /// <inheritdoc />
    public virtual async Task<IReadOnlyList<ResourceContent>> ReadAsync(Uri uri, IterationContext context, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (!uri.IsAbsoluteUri || !uri.Scheme.Equals(Scheme, StringComparison.OrdinalIgnoreCase))
            throw new ToolException($"MCP resource '{uri}' was not found.");

        var skillServer = ComponentSettings<McpServers>.Current.FirstOrDefault(server =>
            IsDiscoverable(server, context.IsMcpRequest) && GetSkill(server).Info.Location == uri.AbsoluteUri);

        if (skillServer is not null)
        {
            // The skill is rebuilt after the wait so that its content includes the tools and
            // resources found by discovery.
            await WaitUntilOpenedAsync(skillServer, ct);
            return [new TextResourceContent(uri.AbsoluteUri, GetSkill(skillServer).Content, "text/markdown")];
        }

        var parts = uri.AbsolutePath.TrimStart('/').Split('/');
        // The path must have the exact shape name/resources/escapedUri. Any other shape is
        // reported as not found, including SKILL.md for a server that is not discoverable.
        if (parts.Length != 3 || parts[1] != "resources")
            throw new ToolException($"MCP resource '{uri}' was not found.");

        var name = Uri.UnescapeDataString(parts[0]);
        var matches = ComponentSettings<McpServers>.Current.Where(server => IsDiscoverable(server, context.IsMcpRequest) && server.Name == name).ToArray();
        // A server name with no match and a name shared by several discoverable servers are both
        // rejected.
        if (matches.Length != 1) throw new ToolException($"MCP server '{name}' was not found or is ambiguous.");
        var server = matches[0];
        await WaitUntilOpenedAsync(server, ct);

        // Unescaping the third segment restores the server's own resource URI, which is the
        // reverse of ResourceLocation.
        var result = await server.ReadResourceAsync(Uri.UnescapeDataString(parts[2]), ct);
        // Blob bytes are decoded as UTF-8 text. Every returned item carries the requested mcp URI,
        // not the URI the server reported.
        return [.. result.Contents.Select(content => content switch
        {
            ModelContextProtocol.Protocol.TextResourceContents text => (ResourceContent)new TextResourceContent(uri.AbsoluteUri, text.Text, text.MimeType ?? "text/plain"),
            ModelContextProtocol.Protocol.BlobResourceContents blob => new BlobResourceContent(uri.AbsoluteUri, System.Text.Encoding.UTF8.GetString(blob.Blob.Span), blob.MimeType ?? "application/octet-stream"),
            _ => throw new ToolException($"Unsupported MCP resource content '{content.GetType().Name}'.")
        })];
    }

    /// <summary>
    /// The skill is rebuilt on every call. While the server is disconnected, ResolveTools is empty
    /// and the tool description would be blank, so it is replaced with a prompt to read the skill.
    /// </summary>
    private McpSkill GetSkill(McpServer server)
    {
        var skill = CreateSkill(server.Name, server.ServerInstructions, ResolveTools(server),
            [.. server.Resources.Select(resource => new ResourceInfo(ResourceLocation(server, resource.Uri), resource.Name, resource.Description, resource.MimeType, resource.Title))]);
        return server.IsConnected
            ? skill
            : skill with { Info = skill.Info with { Description = $"Tools from MCP server '{server.Name}'. Read this skill to connect and discover its tools." } };
    }

    /// <summary>
    /// For callers that arrived over MCP, stdio servers that report being recursive are hidden.
    /// </summary>
    private static bool IsDiscoverable(McpServer server, bool isMcpRequest)
        => server.IsEnabled && !string.IsNullOrWhiteSpace(server.Name)
            && !(isMcpRequest && server is StdioMcpServer stdio && stdio.IsRecursiveMcpServer());

    protected internal record McpSkill(SkillInfo Info, string Content);

    internal static McpSkill CreateSkill(string name, string? instructions, IReadOnlyList<ResolvedTool> tools, IReadOnlyList<ResourceInfo>? resources = null)
    {
        var location = $"mcp:///{Uri.EscapeDataString(name)}/SKILL.md";
        var description = string.Join("; ", tools.Select(tool => tool.Definition.Description));
        // Keeps only the first 1024 characters of the joined tool descriptions.
        if (description.Length > 1024)
            description = description[..1024];
        var info = new SkillInfo($"mcp-{name}", $"Tools from MCP server '{name}': {description}", location);
        // Blank server instructions are replaced with a generic sentence.
        var skillInstructions = string.IsNullOrWhiteSpace(instructions)
            ? $"Use the tools supplied by MCP server '{name}' for the capabilities listed below."
            : instructions;
        var content = $"# {name}\n\n{skillInstructions}\n\n"
            + "Load tools with `load_tools` using the exact names below.\n\n"
            + "## Available tools\n\n"
            + string.Join("\n", tools.Select(tool => $"- `{tool.Name}`: {tool.Definition.Description}"));
        if (resources is { Count: > 0 })
        {
            content += "\n\n## Available resources\n\n"
                + "Read a resource with `read` using its URI below.\n\n"
                + string.Join("\n", resources.Take(20).Select(resource => $"- {resource.Name}: `{resource.Uri}`"));
            // Only 20 resources are listed, and a note tells the reader that others can still be
            // read by URI.
            if (resources.Count > 20) content += $"\n\nShowing the first 20 of {resources.Count} resources. Additional resources can be read if their URI is known.";
        }
        return new McpSkill(info, content);
    }

    /// <inheritdoc />
    public virtual async IAsyncEnumerable<ResolvedTool> GetToolsAsync(
        IterationContext context,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Connections for servers that are no longer discoverable are closed before the tools are
        // gathered.
        connections.CloseExcept(ComponentSettings<McpServers>.Current.Where(server => IsDiscoverable(server, context.IsMcpRequest)));
        foreach (var server in ComponentSettings<McpServers>.Current)
            await foreach (var tool in GetToolsAsync(server, cancellationToken, context.IsMcpRequest))
                yield return tool;
    }

    /// <summary>Returns tools from an MCP server.</summary>
    /// <param name="server">The server whose tools should be returned.</param>
    /// <param name="cancellationToken">Used to cancel the operation.</param>
    /// <param name="isMcpRequest">True when discovery is being done for a caller reached over MCP.</param>
    protected async IAsyncEnumerable<ResolvedTool> GetToolsAsync(
        McpServer server,
        [EnumeratorCancellation] CancellationToken cancellationToken, bool isMcpRequest = false)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!IsDiscoverable(server, isMcpRequest))
        {
            // The close is started without awaiting it, so the caller is not held up by a
            // disconnect.
            _ = CloseConnectionAsync(server);
            yield break;
        }
        // Opening begins but is not awaited. A server that is still connecting contributes no
        // tools to this call.
        connections.StartOpening(server);
        foreach (var tool in ResolveTools(server)) yield return tool;
        // This await completes at once; every tool is yielded synchronously.
        await Task.CompletedTask;
    }

    /// <summary>
    /// A tool's public name is the server name, an underscore and the tool name, normalized.
    /// Invocation still uses the server's own tool name. A missing description falls back to the
    /// tool name, and the permission level comes from the tool's annotations.
    /// </summary>
    private IReadOnlyList<ResolvedTool> ResolveTools(McpServer server) => server.IsConnected
        ? [.. server.Tools.Select(tool =>
        {
            var description = new ToolDefinition(ToolName.Normalize(server.Name + "_" + tool.Name),
                string.IsNullOrWhiteSpace(tool.Description) ? tool.Name : tool.Description,
                tool.InputSchema);
            var permission = McpToolAnnotations.ToPermissionLevel(tool.Annotations);
            return new ResolvedTool(description,
                (context, ct) => server.InvokeAsync(tool.Name, context, ct),
                permission,
                TypeData.GetTypeData(this),
                null,
                _ => McpPermission.For(server.Name, permission),
                false);
        })]
        : [];

    /// <summary>Waits until the server is connected and discovery is complete.</summary>
    protected Task WaitUntilOpenedAsync(McpServer server, CancellationToken ct) => connections.WaitUntilOpenedAsync(server, ct);

    /// <summary>Closes an MCP server connection.</summary>
    protected Task CloseConnectionAsync(McpServer server) => connections.CloseAsync(server);

    /// <inheritdoc />
    public virtual void Dispose() => connections.Dispose();
}
