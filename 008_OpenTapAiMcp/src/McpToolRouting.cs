/*
 * Carries routing hints on MCP tool descriptors under two metadata keys: one marks a tool as
 * context-free, the other names the argument that holds a resource path. Metadata writes both
 * keys, and IsContextFree and ResourceUri read them back from a Tool.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using OpenTap.Ai.Models;
using ModelContextProtocol.Protocol;

namespace OpenTap.Ai.Mcp;

internal static class McpToolRouting
{
    private const string ContextFreeKey = "opentap.ai/contextFree";
    private const string ResourcePathKey = "opentap.ai/resourcePathArgument";

    /// <summary>
    /// Tools that are not context-free get null, so they carry no routing metadata at all.
    /// </summary>
    public static JsonObject? Metadata(ResolvedTool tool)
    {
        if (!tool.IsContextFree)
        {
            return null;
        }
        return new JsonObject
        {
            [ContextFreeKey] = true,
            [ResourcePathKey] = tool.ResourcePathArgument
        };
    }

    /// <summary>
    /// The value's string form must equal lowercase "true" exactly; a missing Meta or key yields
    /// false.
    /// </summary>
    public static bool IsContextFree(Tool tool)
        => string.Equals(tool.Meta?[ContextFreeKey]?.ToString(), "true",
            StringComparison.Ordinal);

    public static string? ResourceUri(Tool tool,
        IReadOnlyDictionary<string, object?>? arguments)
    {
        var argument = tool.Meta?[ResourcePathKey]?.ToString();
        return argument is not null
            && arguments is not null
            && arguments.TryGetValue(argument, out var value)
            && Uri.TryCreate(value?.ToString(), UriKind.Absolute, out var uri)
            && !uri.IsFile
                ? uri.AbsoluteUri
                : null;
    }
}
