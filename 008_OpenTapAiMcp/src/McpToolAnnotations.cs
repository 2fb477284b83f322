/*
 * Converts between ToolPermissionLevel values and MCP ToolAnnotations hints in both directions,
 * for tools exposed over MCP and for tools read back from it.
 */
using ModelContextProtocol.Protocol;
using OpenTap.Ai.Models;

namespace OpenTap.Ai.Mcp;

internal static class McpToolAnnotations
{
    /// <summary>
    /// Write is destructive but closed-world. Command and AlwaysAsk are destructive and open-world.
    /// Every other level is read-only. No level is marked idempotent.
    /// </summary>
    public static ToolAnnotations FromPermissionLevel(ToolPermissionLevel permissionLevel) => permissionLevel switch
    {
        ToolPermissionLevel.Write => new()
        {
            DestructiveHint = true,
            OpenWorldHint = false,
            ReadOnlyHint = false,
            IdempotentHint = false,
        },
        ToolPermissionLevel.Command or ToolPermissionLevel.AlwaysAsk => new()
        {
            DestructiveHint = true,
            OpenWorldHint = true,
            ReadOnlyHint = false,
            IdempotentHint = false,
        },
        _ => new()
        {
            ReadOnlyHint = true,
            OpenWorldHint = false,
            DestructiveHint = false,
            IdempotentHint = false,
        },
    };

    /// <summary>
    /// Missing annotations fall back to Command. A read-only hint takes precedence over every other
    /// hint. The round trip loses AlwaysAsk, which comes back as Command because its open-world
    /// hint is true.
    /// </summary>
    public static ToolPermissionLevel ToPermissionLevel(ToolAnnotations? annotations)
    {
        if (annotations is null)
            return ToolPermissionLevel.Command;
        if (annotations.ReadOnlyHint == true)
            return ToolPermissionLevel.Read;
        return annotations.OpenWorldHint is false ? ToolPermissionLevel.Write : ToolPermissionLevel.Command;
    }
}
