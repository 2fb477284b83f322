/*
 * Maps a tool permission level to a provider permission request for one server, with a label
 * prefix that groups levels into read, write and execute.
 */
using System;
using OpenTap.Ai.Models;

namespace OpenTap.Ai.Mcp;

internal static class McpPermission
{
    /// <summary>
    /// None and Read share the read label, and Execute and AlwaysAsk share the execute label, but
    /// the exact level is still passed on; any other value throws ArgumentOutOfRangeException.
    /// </summary>
    internal static ToolPermissionRequest For(string serverName,
        ToolPermissionLevel permissionLevel) => permissionLevel switch
    {
        ToolPermissionLevel.None or ToolPermissionLevel.Read =>
            ToolPermissionRequest.ForProvider($"read_mcp: {serverName}", serverName, permissionLevel),
        ToolPermissionLevel.Write => ToolPermissionRequest.ForProvider($"write_mcp: {serverName}",
            serverName, permissionLevel),
        ToolPermissionLevel.Execute or ToolPermissionLevel.AlwaysAsk => ToolPermissionRequest.ForProvider($"execute_mcp: {serverName}",
            serverName, permissionLevel),
        _ => throw new ArgumentOutOfRangeException(nameof(permissionLevel))
    };
}
