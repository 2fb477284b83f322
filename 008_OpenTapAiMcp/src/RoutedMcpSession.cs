/*
 * Presents an application session and a headless session as one MCP session. Once the application
 * session has connected, every list, call and read goes to it. Until then, tool lists merge the
 * headless session's context-free tools with the application's other tools. Calls are routed by
 * tool metadata, and resources by URI scheme. The last tool list is kept so CallToolAsync can find
 * the descriptor of the called tool.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OpenTap.Ai.Models;
using ModelContextProtocol.Protocol;

namespace OpenTap.Ai.Mcp;

internal sealed class RoutedMcpSession
{
    private readonly ForwardedMcpSession application;
    private readonly ForwardedMcpSession headless;
    private readonly HashSet<string> headlessSchemes;
    /// <summary>
    /// Replaced on every ListToolsAsync; the constructor's value holds only until the first call.
    /// </summary>
    private IReadOnlyList<Tool> tools;

    public RoutedMcpSession(ForwardedMcpSession application, ForwardedMcpSession headless,
        IReadOnlyList<Tool> tools, IEnumerable<string> headlessSchemes)
    {
        this.application = application;
        this.headless = headless;
        this.tools = tools;
        this.headlessSchemes = headlessSchemes.ToHashSet(System.StringComparer.OrdinalIgnoreCase);
    }

    public bool TakeToolListChanged()
    {
        // Reading the application flag into a local first ensures both flags are consumed, even
        // though the returned expression puts headless first.
        var regularChanged = application.TakeToolListChanged();
        // Separate sessions record independent notification state.
        return headless.TakeToolListChanged() || regularChanged;
    }

    public async ValueTask<IList<Tool>> ListToolsAsync(CancellationToken ct)
    {
        var regular = await application.ListToolsAsync(ct);
        if (application.HasConnected)
        {
            tools = regular.ToList();
            return regular;
        }

        var free = (await headless.ListToolsAsync(ct)).Where(McpToolRouting.IsContextFree);
        // Headless context-free tools come first, so on a name clash DistinctBy keeps the headless
        // entry and drops the application one.
        var merged = free.Concat(regular.Where(tool => !McpToolRouting.IsContextFree(tool)))
            .DistinctBy(tool => tool.Name).ToList();
        tools = merged;
        return merged;
    }

    public async ValueTask<CallToolResult> CallToolAsync(string name,
        IReadOnlyDictionary<string, object?>? arguments, CancellationToken ct)
    {
        // Build the current route snapshot before retaining its Tool metadata.
        await ListToolsAsync(ct);
        if (application.HasConnected)
        {
            return await application.CallToolAsync(name, arguments, ct);
        }
        // An unknown or non-context-free tool goes to the application. A resource URI argument
        // then overrides that choice through ResourceHost, which can send even a context-free tool
        // back to the application when its scheme is not a headless one.
        var descriptor = tools.FirstOrDefault(tool => tool.Name == name);
        var session = descriptor is not null && McpToolRouting.IsContextFree(descriptor)
            ? headless
            : application;
        if (descriptor is not null
            && McpToolRouting.ResourceUri(descriptor, arguments) is { } uri)
        {
            session = ResourceHost(uri);
        }

        return await session.CallToolAsync(name, arguments, ct);
    }

    public async Task<ListResourcesResult> ListResourcesAsync(CancellationToken ct)
    {
        if (application.HasConnected)
        {
            return await application.ListResourcesAsync(ct);
        }

        // Each side keeps only resources whose URI ResourceHost would route back to that same
        // side, so ReadResourceAsync reaches the session that listed them.
        var free = await headless.ListResourcesAsync(ct);
        var regular = await application.ListResourcesAsync(ct);
        return new ListResourcesResult
        {
            Resources = free.Resources.Where(resource =>
                    ResourceHost(resource.Uri) == headless)
                .Concat(regular.Resources.Where(resource =>
                    ResourceHost(resource.Uri) == application))
                .DistinctBy(resource => resource.Uri).ToList()
        };
    }

    public Task<ReadResourceResult> ReadResourceAsync(string uri, CancellationToken ct)
    {
        return ResourceHost(uri).ReadResourceAsync(uri, ct);
    }

    private ForwardedMcpSession ResourceHost(string value)
    {
        // Resource readiness is also treated as live state, not a startup snapshot.
        if (application.HasConnected || !System.Uri.TryCreate(value,
                System.UriKind.Absolute, out var uri)
            || !headlessSchemes.Contains(uri.Scheme))
        {
            return application;
        }

        return headless;
    }
}
