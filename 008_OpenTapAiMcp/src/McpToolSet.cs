/*
 * Discovers the OpenTAP plugin types for tools, resources and middleware, creates each type once,
 * caches it, and exposes the instances as lists. Middleware lists are sorted by Order and then by
 * full type name. On a context-free host, only middleware types marked ContextFree are kept.
 * CreateIterationAsync passes every list to McpHost to build an iteration. ListAsync turns that
 * iteration's tools into MCP Tool descriptors with permission annotations and routing metadata.
 * Dispose releases each cached instance that is disposable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OpenTap;
using OpenTap.Ai.Models;
using ModelContextProtocol.Protocol;

namespace OpenTap.Ai.Mcp;

internal sealed class McpToolSet : IDisposable
{
    private static readonly TraceSource log = OpenTap.Log.CreateSource("McpHost");
    /// <summary>
    /// Shared by every discover call, so a type that implements several plugin interfaces is
    /// created once and the same instance appears in each list.
    /// </summary>
    private readonly Dictionary<ITypeData, ITapPlugin> pluginInstances = new();

    public IReadOnlyList<IToolProvider> Providers { get; }
    public IReadOnlyList<IResourceProvider> ResourceProviders { get; }
    public IReadOnlyList<IToolMiddleware> ToolMiddleware { get; }
    public IReadOnlyList<IIterationMiddleware> IterationMiddleware { get; }

    public McpToolSet(bool contextFreeHost = false)
    {
        // Providers and resource providers are never filtered by the context-free flag; only
        // middleware is.
        Providers = discover<IToolProvider>();
        ResourceProviders = discover<IResourceProvider>();
        // The ordinal type-name tie-break keeps middleware with equal Order in a fixed,
        // culture-independent sequence.
        ToolMiddleware = discover<IToolMiddleware>(contextFreeHost)
            .OrderBy(middleware => middleware.Order)
            .ThenBy(middleware => middleware.GetType().FullName, StringComparer.Ordinal)
            .ToList();
        IterationMiddleware = discover<IIterationMiddleware>(contextFreeHost)
            .OrderBy(middleware => middleware.Order)
            .ThenBy(middleware => middleware.GetType().FullName, StringComparer.Ordinal)
            .ToList();
    }

    public Task<IterationContext> CreateIterationAsync(SessionContext sessionContext,
        CancellationToken ct)
    {
        return McpHost.createIterationAsync(sessionContext, Providers,
            IterationMiddleware, ct, ResourceProviders);
    }

    public async Task<List<Tool>> ListAsync(SessionContext sessionContext,
        CancellationToken ct)
    {
        var iteration = await CreateIterationAsync(sessionContext, ct);
        return iteration.Tools.Select(tool => new Tool
        {
            Name = tool.Name,
            Description = tool.Definition.Description,
            InputSchema = tool.Definition.InputSchema,
            Annotations = McpToolAnnotations.FromPermissionLevel(tool.PermissionLevel),
            Meta = McpToolRouting.Metadata(tool)
        }).ToList();
    }

    public void Dispose()
    {
        // A failing Dispose is logged and skipped, so the remaining plugins are still released.
        foreach (var plugin in pluginInstances.Values.OfType<IDisposable>())
        {
            try
            {
                plugin.Dispose();
            }
            catch (Exception ex)
            {
                log.Warning("MCP plugin cleanup failed: {0}", ex.Message);
            }
        }
    }

    internal static IEnumerable<ITypeData> FilterMiddlewareTypes(IEnumerable<ITypeData> types,
        bool contextFreeHost)
    {
        // With contextFreeHost false every type passes; otherwise only types that carry
        // ContextFreeAttribute pass.
        return types.Where(type => !contextFreeHost
            || type.GetAttribute<ContextFreeAttribute>() is not null);
    }

    private IReadOnlyList<T> discover<T>(bool contextFreeMiddlewareOnly = false)
        where T : class, ITapPlugin
    {
        var instances = new List<T>();
        IEnumerable<ITypeData> candidates = TypeData.GetDerivedTypes<T>()
            .Where(type => type.CanCreateInstance);
        foreach (var type in FilterMiddlewareTypes(candidates, contextFreeMiddlewareOnly))
        {
            // Any exception from creating the instance or casting it drops just that type from the
            // result, with nothing logged.
            try
            {
                if (!pluginInstances.TryGetValue(type, out var plugin))
                {
                    pluginInstances[type] = plugin = (T)type.CreateInstance();
                }

                instances.Add((T)plugin);
            }
            catch
            {
            }
        }
        return instances;
    }
}
