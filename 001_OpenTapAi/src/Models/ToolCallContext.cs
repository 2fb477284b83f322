using System.Text.Json;
using OpenTap.Ai.Sessions;

namespace OpenTap.Ai.Models;

/// <summary>One tool call as it passes through the tool middleware to the tool.</summary>
public sealed class ToolCallContext
{
    public ToolCallContext(IterationContext iterationContext, string toolCallId, string toolName, JsonElement input,
        IEnumerable<ToolPermission> permissions)
    {
        IterationContext = iterationContext;
        ToolCallId = toolCallId;
        ToolName = Models.ToolName.Normalize(toolName);
        Input = input;
        Permissions = permissions?.ToList() ?? [];
    }

    public IterationContext IterationContext { get; }
    public string ToolCallId { get; }
    public string ToolName { get; }
    public JsonElement Input { get; }

    /// <summary>Remembered answers, the first matching one deciding.</summary>
    public IReadOnlyList<ToolPermission> Permissions { get; }

    public IReadOnlyList<ContentBlock>? Result { get; set; }
    public bool IsError { get; set; }
    public bool ErrorLogged { get; set; }
    public Action<string>? ReportOutput { get; init; }
    public Action? ReportExecutionStarted { get; init; }

    /// <summary>The remembered answer for a permission key, or null when none was given.</summary>
    public ToolPermissionState? CheckPermission(string key)
    {
        key = Models.ToolName.NormalizePermissionKey(key);
        return Permissions.FirstOrDefault(permission =>
            Models.ToolName.NormalizePermissionKey(permission.Key) == key)?.Permission;
    }
}
