using OpenTap.Ai.Models;

namespace OpenTap.Ai;

/// <summary>
/// A typed capability advertised to the model and executed by the agent runtime.
/// Tools must be deny-by-default: implementations
/// should use <see cref="RequiresApproval"/>, <see cref="PermissionLevel"/>, and
/// <see cref="GetApprovalRequest"/> to make risk explicit.
/// </summary>
public interface ITool : ITapPlugin
{
    /// <summary>Coarse risk level used by registries and permission requests.</summary>
    ToolPermissionLevel PermissionLevel { get; }

    /// <summary>
    /// When true, the tool is exempt from tool selection: it is advertised to every
    /// iteration regardless of the prompt.
    /// </summary>
    bool AdvertiseAlways => false;

    /// <summary>
    /// Returns true if this tool must be allowed by the user or host before execution.
    /// The default is true so custom tools are deny-by-default unless they explicitly
    /// opt out for low-risk operations.
    /// </summary>
    bool RequiresApproval(ToolCallContext context) => true;

    /// <summary>
    /// Determines whether this tool should be advertised/callable for the current agent iteration.
    /// This is a capability availability hook, not a permission prompt.
    /// </summary>
    bool IsAvailable(IterationContext context) => true;

    /// <summary>Build the user-visible approval request for this tool call.</summary>
    ToolPermissionRequest GetApprovalRequest(ToolCallContext context) =>
        ToolPermissionRequest.ForTool(
            $"execute_{context.ToolName}",
            context.ToolName,
            PermissionLevel);
}
